/*
 * Shows one measurement's label, value and unit, with font sizes derived from two multipliers: the
 * owner's base scale and a factor that Maximize and Equalize toggle. The constructor places the
 * item in its grid cell through the attached Grid properties and keeps Row, Col and Key so the
 * owner can find it again. A click only raises OnClicked, and the owner decides whether to
 * maximize it.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;
using X2View.Domain.Session;

namespace X2View.GUI.Views.MeasurementView
{
    /// <summary>
    /// One value of the panel layout in large type, placed in its cell of the GridViewDataGrid.
    /// Clicking it maximizes it or brings the grid back.
    /// </summary>
    public partial class GridViewItem
    {
        private const double labelSize = 14;
        private const double valueSize = 32;
        private const double maximizedFactor = 2;

        private float baseScale;
        private double factor = 1;

        public GridViewItem(MeasurementValue value, int row, int col, int colSpan, float baseScale)
        {
            InitializeComponent();
            Row = row;
            Col = col;
            Key = value.Key;
            Grid.SetRow(this, row);
            Grid.SetColumn(this, col);
            Grid.SetColumnSpan(this, colSpan);
            MeasurementValue = value;
            // This runs after InitializeComponent because ApplyScale sizes the text blocks that it
            // creates.
            BaseScale = baseScale;
        }

        public event EventHandler OnClicked;

        public int Row { get; private set; }
        public int Col { get; private set; }
        public string Key { get; private set; }

        public float BaseScale
        {
            set
            {
                baseScale = value;
                ApplyScale();
            }
        }

        /// <summary>
        /// Null shows the value as missing and keeps the label.
        /// </summary>
        public MeasurementValue MeasurementValue
        {
            set
            {
                // On null the label and unit keep the text of the previous value, while Clear
                // empties all three.
                if (value == null)
                {
                    valueText.Text = "---";
                    return;
                }
                labelText.Text = value.Label;
                valueText.Text = value.Value.HasValue ? value.Value.ToString() : "---";
                unitText.Text = value.Unit;
            }
        }

        public void Maximize()
        {
            factor = maximizedFactor;
            ApplyScale();
        }

        public void Equalize()
        {
            factor = 1;
            ApplyScale();
        }

        public void Clear()
        {
            labelText.Text = valueText.Text = unitText.Text = string.Empty;
        }

        private void ApplyScale()
        {
            // Worked example: baseScale 1.5 while maximized gives label and unit 14 × 1.5 × 2 = 42
            // and the value 32 × 1.5 × 2 = 96.
            labelText.FontSize = unitText.FontSize = labelSize * baseScale * factor;
            valueText.FontSize = valueSize * baseScale * factor;
        }

        private void ItemMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (OnClicked != null)
                OnClicked(this, EventArgs.Empty);
        }
    }
}
