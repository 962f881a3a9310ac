/*
 * A minimal chart point holding one X and one Y value. Because it has a single Y, that value is
 * also reported as the point's maximum and minimum, and Model returns the point itself.
 */
using System;
using Visiblox.Charts;

namespace X2View.GUI.Views.Chart
{
  public sealed class SimpleDataPoint : IDataPoint
  {
    double x;
    double y;

    public IComparable this[object indexer]
    {
      get
      {
        // Lookup by indexer is not supported; it always throws.
        throw new NotSupportedException();
      }
    }

    public IComparable X
    {
      get
      {
        return this.x;
      }
      set
      {
        // Values are converted to float before being stored, so they keep only float precision.
        this.x = Convert.ToSingle(value);
      }
    }
    
    public IComparable Y
    {
      get
      {
        return this.y;
      }
      set
      {
        this.y = Convert.ToSingle(value);
      }
    }

    public IComparable YValueMaximum
    {
      get
      {
        return this.Y;
      }
    }

    public IComparable YValueMinimum
    {
      get
      {
        return this.Y;
      }
    }

    public object Model
    {
      get
      {
        return this;
      }
    }
  }
}
