/*
 * Draws a running line chart of speed samples in gGraph, scaled from 0 to the largest value seen,
 * with start, middle and current times as labels. Samples are averaged in groups of _multiplier
 * before being stored. When 100 stored points build up, neighbouring pairs merge into 50 and the
 * group size doubles, so the chart covers ever longer spans. Clear resets all of this for a new
 * run, and every stored point redraws all segments.
 */
using Common.Logger;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DrariZo.UserControls.CommonControls
{
    public partial class SpeedChartControl : UserControl
    {

        private Brush _graphColor;
        public Brush GraphColor
        {
            get { return _graphColor; }
            set
            {
                _graphColor = value;
            }
        }

        public SpeedChartControl()
        {
            GraphColor = FindResource("BackupSectionGreenBrush") as Brush;
            InitializeComponent();
        }

        //If this value will be > 200 - some issue with "subvalue" formuls (see code in AddPointInGraph).
        private int _firstPointsStep = 10;

        /// <summary>
        /// Averaged speeds, oldest first; after any call there are at most 99, since 100 is halved
        /// at once.
        /// </summary>
        List<double> Points = new List<double>();
        DateTime _startTime;
        int _multiplier = 1; //After the first set of points, we will check the data bye time.

        private double _minValue = 0;
        /// <summary>
        /// Highest speed since Clear; _minValue stays 0, so the vertical axis runs from 0 to this
        /// value.
        /// </summary>
        private double _maxValue = 0;

        public void Clear()
        {
            // new DateTime() equals DateTime.MinValue, which AddPointInGraph takes as meaning no
            // start time yet.
            _startTime = new DateTime();
            _maxValue = 0;
            Points.Clear();
            _multiplier = 1;
            subCount = 0;
            subSum = 0;
            tbLeft.Text = tbRight.Text = tbCenter.Text = "";
        }

        double subCount = 0;
        double subSum = 0; //If we use the multiplier, we need to get the sum of values (since we've added a previous item) and put the new item in graph.

        public void AddPointInGraph(double Speed)
        {
            try
            {
                var curTime = DateTime.Now;
                if (Speed > _maxValue)
                {
                    _maxValue = Speed;
                }
                if (_startTime == DateTime.MinValue)
                {
                    _startTime = curTime;
                    tbLeft.Text = _startTime.ToShortTimeString();
                }

                // Example: with _multiplier 4, three calls only add to the sum and return; the
                // fourth stores the mean of all four and redraws.
                subCount++;
                subSum += Speed;
                if (subCount == _multiplier)
                {
                    subCount = 0;
                    Points.Add(subSum / _multiplier);
                    subSum = 0;
                }
                else
                {
                    return;
                }

                // Example: 100 points p0 to p99 become 50 points, (p0+p1)/2 up to (p98+p99)/2, and
                // _multiplier goes from 1 to 2, so each new point also spans twice as many
                // samples.
                if (Points.Count == 100)
                {
                    _multiplier *= 2;

                    List<double> newPoints = new List<double>();
                    double subvalue = 0;
                    // n resets to -1 and then increments to 0, so each pair of stored points is
                    // averaged into one point.
                    for (int i = 0, n = 0; i < Points.Count; i++, n++)
                    {
                        if (n < 1)
                        {
                            subvalue += Points[i];
                        }
                        else
                        {
                            n = -1;
                            subvalue += Points[i];
                            subvalue /= 2;
                            newPoints.Add(subvalue);
                            subvalue = 0;
                        }
                    }
                    Points = newPoints;
                }

                // With _firstPointsStep 10, 6 to 9 points set only the middle label to now; above
                // 10 the middle label is halfway between start and now and the right label is now;
                // 10 or fewer than 6 change neither.
                if (Points.Count < _firstPointsStep && Points.Count > (_firstPointsStep / 2)) //The last point of the line is sitll far away from the right pane.
                {
                    tbCenter.Text = DateTime.Now.ToShortTimeString();
                }
                else if (Points.Count > _firstPointsStep)
                {
                    long center = (DateTime.Now.Ticks - _startTime.Ticks) / 2;
                    DateTime centerTime = new DateTime(_startTime.Ticks + center);
                    tbCenter.Text = centerTime.ToShortTimeString();
                    tbRight.Text = DateTime.Now.ToShortTimeString();
                }

                gGraph.Children.Clear();
                if (Points.Count > 1)
                {
                    var dX = 0.0;
                    // Up to 10 points sit a tenth of the width apart, so the line grows from the
                    // left; beyond that they spread across the full width.
                    if (Points.Count > 10)
                    {
                        dX = gMainLayer.ActualWidth / (Points.Count - 1);
                    }
                    else
                    {
                        dX = gMainLayer.ActualWidth / _firstPointsStep;
                    }

                    // If every sample so far is 0 or less, there is no range to scale, so nothing
                    // is drawn and the graph stays cleared.
                    if (_maxValue - _minValue <= 0)
                        return;
                    var dY = (double)gMainLayer.ActualHeight / (_maxValue - _minValue);

                    for (int i = 0; i < Points.Count - 1; i++)
                    {
                        Line line = new Line();
                        line.Stroke = GraphColor;
                        line.X1 = i * dX;
                        if ((i + 2) == Points.Count && Points.Count > _firstPointsStep) //Last element we need to move to the right limits of the panel.
                        {
                            line.X2 = gMainLayer.ActualWidth;
                        }
                        else
                        {
                            line.X2 = (i + 1) * dX;
                        }
                        // Screen Y grows downwards, so the scaled value is subtracted from the
                        // height, putting 0 at the bottom and _maxValue at the top.
                        line.Y1 = gMainLayer.ActualHeight - (Points[i] - _minValue) * dY;
                        line.Y2 = gMainLayer.ActualHeight - (Points[i + 1] - _minValue) * dY;
                        gGraph.Children.Add(line);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed update is only logged; the chart keeps its state and tries again on the
                // next sample.
                LogWriter.LogEntry("Error: Can't add point to speed graph." + ex);
            }
        }
    }
}
