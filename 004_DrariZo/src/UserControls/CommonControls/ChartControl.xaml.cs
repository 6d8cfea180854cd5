/*
 * Draws a line chart inside the area of ChartRectangle by adding WPF Line segments and round
 * tooltip Buttons straight into gridMain. Values are scaled against a fixed Y range of 0 to 25,
 * and the X axis is split evenly across the points. Everything is placed with absolute coordinates
 * from ActualWidth and ActualHeight.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DrariZo.UserControls.CommonControls
{
    /// <summary>
    /// Interaction logic for ChartControl.xaml
    /// </summary>
    public partial class ChartControl : UserControl
    {
        public ChartControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call this only after layout has run. Before that, ActualWidth and ActualHeight are 0,
        /// and every line and point collapses to the corner.
        /// </summary>
        public void DrowChart(double[] Points, Brush ChartColor)
        {
            List<double> t = new List<double>();
            double _p = 0;
            Random rnd = new Random();
            for (int i = 0; i < 20; i++)
            {
                double p = _p + (rnd.NextDouble() * 2) - (Math.Sin(rnd.NextDouble()));
                t.Add(p);
                _p = p;
            }
            Points = t.ToArray();
            int pointsCount = Points.Length;
            double minValueY = 0;
            double maxValueY = 25;
            // With 20 points and a width of 380, each step is 380 / 19 = 20 px.
            double stepXSize = ChartRectangle.ActualWidth / (pointsCount - 1);
            // With a height of 250, one unit is 250 / 25 = 10 px. A value of 5 then lands at Y =
            // 250 - 5 * 10 = 200, because WPF's Y axis grows downward.
            double stepYSize = ChartRectangle.ActualHeight / (maxValueY - minValueY);
            tbMaxValue.Text = Math.Round(maxValueY).ToString() + " " + tbMaxValue.Text;
            tbMinValue.Text = Math.Round(minValueY).ToString() + " " + tbMinValue.Text;
            for (int index = 0; index < pointsCount - 1; index++)
            {
                Line line = new Line();
                line.Stroke = ChartColor;
                line.X1 = index * stepXSize;
                // The last segment is pinned to the full width, so rounding in stepXSize cannot
                // leave a gap at the right edge.
                line.X2 = index == pointsCount - 2 ? ChartRectangle.ActualWidth : (index + 1) * stepXSize;
                line.Y1 = ChartRectangle.ActualHeight - ((Points[index] - minValueY) * stepYSize);
                line.Y2 = ChartRectangle.ActualHeight - ((Points[index + 1] - minValueY) * stepYSize);
                gridMain.Children.Add(line);
                Button btnPoint = new Button();
                btnPoint.ToolTip = new ToolTip() { Content = Math.Round(Points[index]) };
                ToolTipService.SetInitialShowDelay(btnPoint, 1);
                // The 5 px offset places the point marker around the segment's start point. Only
                // segment starts get markers.
                btnPoint.Margin = new Thickness(line.X1 - 5, line.Y1 - 5, 0, 0);
                btnPoint.Background = ChartColor;
                btnPoint.Style = FindResource("TooltipButtonStyle") as Style;
                gridMain.Children.Add(btnPoint);

            }

        }


    }
}
