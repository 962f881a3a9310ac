/*
 * Only the key named by doseLengtProduct is divided by 1000 and relabelled "Gycm"; any other value
 * returns with its own value and unit.
 */
using X2View.Domain.Session;

// ReSharper disable once CheckNamespace
namespace X2View.Domain.ExcelConnection
{
	public class PrefixForDoseLengthProduct
	{
		public static object[] ChangePrefixForDoseLengthProduct(MeasurementValue measurementValue, string doseLengtProduct = ("DoseLengthProduct"))
		{
			var  prefix = 1000;
			if (measurementValue.Key != doseLengtProduct)
			{
				return new object[] { measurementValue.Value, measurementValue.Unit };
			}
			return new object[] { measurementValue.Value / prefix, "Gycm" };
		}
	}
}
