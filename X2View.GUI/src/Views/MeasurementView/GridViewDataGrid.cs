/*
 * Shows measurement values as GridViewItem children in a star-sized grid, with each item's row,
 * column and span taken from a PanelLayout. Content and PanelLayout changes are watched through
 * property descriptors; while Active, a content change either rebuilds the whole grid when the
 * layout changed or the set of keys differs, or only hands new values to the existing items.
 * Clicking an item switches between giving its row and column all the space and sharing it
 * equally. Sizes passed to SetSize choose a scale from their diagonal, and its factor is pushed to
 * every item as BaseScale.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using X2View.Domain.Session;

namespace X2View.GUI.Views.MeasurementView
{
	public sealed class GridViewDataGrid : Grid
	{
		public static readonly DependencyProperty ContentProperty = DependencyProperty.Register(
			"Content",
			typeof(List<MeasurementValue>),
			typeof(GridViewDataGrid),
			new PropertyMetadata(null)
		);

		public static readonly DependencyProperty PanelLayoutProperty = DependencyProperty.Register(
			"PanelLayout",
			typeof(PanelLayout),
			typeof(GridViewDataGrid),
			new PropertyMetadata(null)
		);

		/// <summary>
		/// Exclusive diagonal thresholds for CalculateScale, in the units of the Size passed to
		/// SetSize.
		/// </summary>
		private const int largeDiagonalLimit = 1700;
		private const int mediumDiagonalLimit = 1200;

		private bool active;

		private int totalRows;
		private int totalCols;
		private bool maximized = false;
		/// <summary>
		/// Set by a PanelLayout change and cleared after the next content change, so that change
		/// forces a full rebuild.
		/// </summary>
		private bool layoutChanged = false;

		private GridViewItem selectedView;
		/// <summary>
		/// Starts as Small, so items built before any size arrives use factor 0.75.
		/// </summary>
		private Scale currentScale;

		private enum Scale
		{
			Small = 0,
			Medium = 1,
			Large = 2
		}

		public List<MeasurementValue> Content
		{
			get { return (List<MeasurementValue>)GetValue(ContentProperty); }
			set { SetValue(ContentProperty, value); }
		}

		public PanelLayout PanelLayout
		{
			get { return (PanelLayout)GetValue(PanelLayoutProperty); }
			set { SetValue(PanelLayoutProperty, value); }
		}

		public bool Active
		{
			get { return active; }
			set
			{
				active = value;
				OnGridViewActivationChanged();
			}
		}

		private List<MeasurementValue> lastMeasurementValues = null;
		private List<MeasurementValue> currentMeasurementValues = null;

		private readonly Dictionary<Scale, float> scaleFactors = new Dictionary<Scale, float>()
		{
			{ Scale.Small, .75f },
			{ Scale.Medium, 1.15f },
			{ Scale.Large, 1.65f }
		};

		public GridViewDataGrid()
		{
			AttachChangeListeners();
		}

		private void AttachChangeListeners()
		{
			// The registered metadata has no change callbacks, so these descriptor listeners are
			// the only hooks for Content and PanelLayout changes.
			var contentDescriptor = DependencyPropertyDescriptor.FromProperty(ContentProperty, typeof(GridViewDataGrid));
			contentDescriptor.AddValueChanged(this, OnMeasurementContentChanged);

			var layoutDescriptor = DependencyPropertyDescriptor.FromProperty(PanelLayoutProperty, typeof(GridViewDataGrid));
			layoutDescriptor.AddValueChanged(this, OnMeasurementLayoutChanged);
		}

		/// <summary>
		/// Only key membership counts, not order: keys A,B followed by B,A give false, while A,B
		/// followed by A,C give true because C is not in the previous list.
		/// </summary>
		private bool MeasurementParametersChanged()
		{
			if (Content == null) return false;
			if (lastMeasurementValues == null) return true;
			if (lastMeasurementValues.Count != Content.Count) return true;
			if (!Content.TrueForAll((x) => lastMeasurementValues.Any((y) => y.Key == x.Key))) return true;
			return false;
		}

		private void OnMeasurementLayoutChanged(object sender, EventArgs e)
		{
			layoutChanged = true;

			if (Active)
				Equalize();
		}

		private void OnMeasurementContentChanged(object sender, EventArgs e)
		{
			if (Content != null)
			{
				// History shifts only for non-null Content; a null Content keeps both lists and,
				// when Active, only clears the items' contents.
				lastMeasurementValues = currentMeasurementValues;
				currentMeasurementValues = Content;
			}

			if (Active)
				ClearOrUpdateItemViews();

			layoutChanged = false;
		}

		private void OnMeasurementViewSizeChanged(Size size)
		{
			if (!Active) return;

			Scale newScale = CalculateScale(size);
			// Example: 800x1200 has diagonal 1442, so Medium, with ratio 0.67, which is not
			// proportional; coming from Small it is rejected because Medium's factor is larger,
			// and coming from Large it is accepted because Medium's factor is smaller.
			if (!HasDifferentValidRatio(newScale, size)) return;

			currentScale = newScale;
			ScaleChildrenViews();
		}

		private void OnGridViewActivationChanged()
		{
			if (!Active || Content == null) return;
			RefreshMeasurementGridView();
		}

		private void OnMeasurementItemClicked(object sender, EventArgs e)
		{
			// Only GridViewItem senders are handled; the clicked item becomes the target of
			// Maximize or Equalize.
			if (!(sender is GridViewItem clickedItem)) return;
			selectedView = clickedItem;
			ToggleViewingState();
		}

		private bool HasDifferentValidRatio(Scale newScale, Size size)
		{
			if (newScale.Equals(currentScale))
				return false;

			bool sizeIsValid = HasProportionalRatio(size);
			bool sizeIsSmaller = scaleFactors[newScale] < scaleFactors[currentScale];

			return sizeIsValid || sizeIsSmaller;
		}

		public void SetSize(Size size)
		{
			OnMeasurementViewSizeChanged(size);
		}

		private static Scale CalculateScale(Size size)
		{
			// The cast truncates and the limits are exclusive, so a diagonal of exactly 1700
			// yields Medium.
			int hyp = (int)GetHypotenuse(size);

			if (hyp > largeDiagonalLimit) return Scale.Large;
			if (hyp > mediumDiagonalLimit) return Scale.Medium;
			return Scale.Small;
		}

		private static double GetHypotenuse(Size size)
		{
			return Math.Sqrt(Math.Pow(size.Width, 2) + Math.Pow(size.Height, 2));
		}

		private static bool HasProportionalRatio(Size size)
		{
			// A zero height gives infinity, or NaN when the width is also zero, and both fail the
			// range check.
			var ratio = size.Width / size.Height;
			return (ratio >= 1 && ratio <= 4.1);
		}

		private void ClearOrUpdateItemViews()
		{
			if (Content == null)
				ClearMeasurementItems();
			else
				SetContentsOnViewItems();
		}

		private void SetContentsOnViewItems()
		{
			if (layoutChanged || MeasurementParametersChanged())
				RefreshMeasurementGridView();
			else
				UpdateGridChildrenContents();
		}

		private void ToggleViewingState()
		{
			if (maximized)
				Equalize();
			else
				Maximize();
		}

		private void Maximize()
		{
			if (selectedView == null) return;
			MaximizeHeight(selectedView.Row);
			MaximizeWidth(selectedView.Col);
			selectedView.Maximize();
			maximized = true;
		}

		private void MaximizeHeight(int selectedRow)
		{
			// Zero-height rows other than the selected one let the selected item fill the grid.
			for (int i = 0; i < totalRows; i++)
				RowDefinitions[i].Height = i.Equals(selectedRow)
					? new GridLength(1, GridUnitType.Star)
					: new GridLength(0);
		}

		private void MaximizeWidth(int selectedCol)
		{
			for (int i = 0; i < totalCols; i++)
				ColumnDefinitions[i].Width = i.Equals(selectedCol)
					? new GridLength(1, GridUnitType.Star)
					: new GridLength(0);
		}

		private void Equalize()
		{
			if (selectedView == null) return;
			if (Content == null) return;
			// A single item stays maximized, as MaximizeIfOnlyOneItemExists left it.
			if (Content.Count == 1) return;

			selectedView.Equalize();
			EqualizeHeights();
			EqualizeWidths();

			selectedView = null;
			maximized = false;
		}

		private void EqualizeHeights()
		{
			for (int i = 0; i < totalRows; i++)
				RowDefinitions[i].Height = new GridLength(1, GridUnitType.Star);
		}

		private void EqualizeWidths()
		{
			for (int i = 0; i < totalCols; i++)
				ColumnDefinitions[i].Width = new GridLength(1, GridUnitType.Star);
		}

		private void RefreshMeasurementGridView()
		{
			// Order matters: the reset sets totals to -1 and clears the definitions,
			// UpdateGridSpecs then computes the counts that SetupGridView uses to add row and
			// column definitions, and children are added only after that.
			ReattachResizeListener();
			ResetGridView();
			UpdateGridSpecs();
			SetupGridView();
			SetupChildren();
			MaximizeIfOnlyOneItemExists();
		}

		private void ReattachResizeListener()
		{
			MainWindow window = (MainWindow)Application.Current.MainWindow;
			if (window == null) return;
			// Removing before adding keeps one subscription however many times the grid is
			// rebuilt.
			window.MeasurementsViewSizeChanged -= OnMeasurementViewSizeChanged;
			window.MeasurementsViewSizeChanged += OnMeasurementViewSizeChanged;
		}

		private void ResetGridView()
		{
			// Clear is called on each item before Children.Clear removes them.
			ClearMeasurementItems();
			RowDefinitions.Clear();
			ColumnDefinitions.Clear();
			this.Children.Clear();

			selectedView = null;
			totalRows = -1;
			totalCols = -1;
		}

		private void ClearMeasurementItems()
		{
			// Each child is cast to GridViewItem; SetupChildAt adds only those.
			foreach (GridViewItem child in this.Children)
				child.Clear();
		}

		/// <summary>
		/// Rows are rounded up: 7 values in 3 columns give 3 rows. Without a PanelLayout 3 columns
		/// are used and SetupChildren places no items.
		/// </summary>
		private void UpdateGridSpecs()
		{
			totalCols = (PanelLayout != null) ? PanelLayout.ColumnsPerRow : 3;
			// Content is non-null here because every path into RefreshMeasurementGridView checks
			// it first.
			totalRows = Content.Count / totalCols;
			if (Content.Count % totalCols != 0) totalRows++;
		}

		private void SetupGridView()
		{
			for (int i = 0; i < totalRows; i++)
				RowDefinitions.Add(new RowDefinition()
				{
					Height = new GridLength(1, GridUnitType.Star)
				});

			for (int i = 0; i < totalCols; i++)
				ColumnDefinitions.Add(new ColumnDefinition()
				{
					Width = new GridLength(1, GridUnitType.Star)
				});
		}

		private void SetupChildren()
		{
			if (PanelLayout == null) return;
			int keyCount = PanelLayout.Keys.Count;
			for (int i = 0; i < keyCount; i++)
				SetupChildAt(i);
		}

		private void SetupChildAt(int index)
		{
			string key = PanelLayout.Keys[index];
			MeasurementValue val = GetMeasurementValue(key);
			// A key with no matching value gets no child, so its cell stays empty.
			if (val == null) return;

			int row = PanelLayout.GetGridRow(index);
			int col = PanelLayout.GetGridCol(index);
			int colSpan = PanelLayout.ColumnSpan(index);

			// Built with the current scale factor, so a new item matches the last size without
			// waiting for another resize.
			var child = new GridViewItem(val, row, col, colSpan, scaleFactors[currentScale]);
			child.OnClicked += OnMeasurementItemClicked;
			this.Children.Add(child);
		}

		private MeasurementValue GetMeasurementValue(string itemKey)
		{
			foreach (MeasurementValue measurement in Content)
				if (measurement.IsBelongingToPanelLayoutKey(itemKey))
					return measurement;

			return null;
		}

		private void MaximizeIfOnlyOneItemExists()
		{
			// Needs both one value and one placed child, so a lone value whose key is missing from
			// the layout is not maximized.
			if (Content.Count != 1) return;
			if (Children.Count != 1) return;

			GridViewItem item = (GridViewItem)Children[0];
			if (item == null) return;
			item.Maximize();
		}

		private void ScaleChildrenViews()
		{
			float scale = scaleFactors[currentScale];

			foreach (GridViewItem child in Children)
			{
				child.BaseScale = scale;
			}
		}

		private void UpdateGridChildrenContents()
		{
			if (Content == null) return;

			foreach (GridViewItem child in Children)
			{
				// Values are matched through IsBelongingToPanelLayoutKey, not Key equality; a
				// child whose key no longer matches any value receives null.
				child.MeasurementValue = GetMeasurementValue(child.Key);
			}
		}
	}
}
