/*
 * Shows backup statistics as a pie chart with percentage labels and a clickable legend, along with
 * storage used, stored file count and time since the last backup. Statistics are fetched from
 * CommunicationManager in two ways: by a 10-second thread-pool timer, or by Update, which runs on
 * a task when statistics or the language change. Both paths store the result in _statistic and
 * then marshal DrawNewInfografic onto the UI thread. The timer adapts its rate: _sleepFor counts
 * ticks until the next fetch, and GetStatistic resets it to 54 when total usage is unchanged or to
 * 1 otherwise. Choosing a slice or legend entry raises OpenTopFiles with that entry's type key.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.DataVisualization.Charting;
using System.Windows.Documents;
using System.Windows.Threading;
using Common;
using Common.Localization;
using Common.Logger;
using Common.Static;
using Common.Systems;
using Common.Util;
using Communication;
using Communication.CommunicationResponse;

namespace DrariZo.UserControls
{
    public partial class DashboardControl : UserControl
    {
        /// <summary>
        /// Last non-empty statistics result; GetStatistic replaces it on timer or task threads, and
        /// the drawing code reads it on the UI thread.
        /// </summary>
        private StatisticByTypeList _statistic;
        /// <summary>
        /// Kept in a field so the periodic timer stays referenced for the life of the control.
        /// </summary>
        private Timer _timer;

        private DateTime _startTime;

        /// <summary>
        /// Countdown of 10-second timer ticks until the next statistics fetch; starting at 1 makes
        /// the first tick fetch immediately.
        /// </summary>
        private int _sleepFor = 1;
        /// <summary>
        /// UI-thread dispatcher captured in the constructor, used by Update's continuation to
        /// marshal drawing back from the task.
        /// </summary>
        private Dispatcher _dispatcher;
        /// <summary>
        /// Last progress action seen, so repeated progress events carrying the same action do not
        /// refresh the display again.
        /// </summary>
        private ProgressSituation.ProgressActions _previousAction;

        public delegate void OpenTopFilesEventHandler(string type);

        /// <summary>
        /// Raised with a ChartValues key (a statistic type name, or the free-space key) when a
        /// slice or legend entry is chosen; a null key comes only from a legend button without a
        /// tag.
        /// </summary>
        public event OpenTopFilesEventHandler OpenTopFiles;

        public DashboardControl()
        {   
            InitializeComponent();
            _dispatcher = Dispatcher.CurrentDispatcher;

            CommonEvents.LanguageChanged += CommonEventsOnChangeLanguage;
            ChangeLastBackupTime();
            // A due time of 0 fires the first tick at once on a thread-pool thread, then every 10
            // 000 ms.
            _timer = new Timer(OnTimedEvent, null, 0, 10000);
            CommonEvents.UpdateStat += CommonEventsOnUpdateStat;
            CommonEvents.UpdateProgress += ServiceStatusChanged;
        }

        private void CommonEventsOnUpdateStat()
        {
            Update();
        }

        private void Update()
        {
            // Set on the caller's thread; the continuation clears it after drawing, and it runs
            // whether or not the fetch succeeded.
            BusyIndicatorHolder.BusyIndicator.IsBusy = true;

            Task.Factory.StartNew(GetStatistic).ContinueWith(r =>
            {
                // Invoke waits until drawing finishes, so the busy indicator is cleared only after
                // the chart is rebuilt.
                _dispatcher.Invoke(DrawNewInfografic);

                // Turn off busy indicator if it wasn't already.
                _dispatcher.Invoke(new Action(() => { BusyIndicatorHolder.BusyIndicator.IsBusy = false; }));
            });
        }

        /// <summary>
        /// Splits a formatted size at the space into number and unit, e.g. "12.5 GB" gives "12.5"
        /// and "GB"; text without a space fills only the large block and empties the small one.
        /// </summary>
        private void SetStorageUsed(string value)
        {
            var splitResult = value.Split(' ');
            if (splitResult.Length > 1)
            {
                tbStorageUsed.Text = splitResult[0];
                tbStorageSmallUsed.Text = splitResult[1];
            }
            else
            {
                tbStorageUsed.Text = splitResult[0];
                tbStorageSmallUsed.Text = string.Empty;
            }
        }

        private void CommonEventsOnChangeLanguage()
        {
            // Re-renders the storage figure from the cached statistics in the new language; Update
            // then refetches and redraws so chart and legend labels use it too.
            if (_statistic != null &&
                _statistic.Statistic.Any(x => x.name == ServerResponseFileTypes.BackupUsage.ToString()))
                SetStorageUsed(
                    Functions.FormatSize2(
                        _statistic.Statistic.FirstOrDefault(
                            x => x.name == ServerResponseFileTypes.BackupUsage.ToString()).size));
            SetErrorMessage();
            SetLastBackupTime();
            Update();
        }

        /// <summary>
        /// Loads the localized no-usage message and deletes spaces that follow each newline, also
        /// across blank lines, so each line starts flush: "A\n  B" becomes "A\nB", and "A\n \n C"
        /// becomes "A\n\nC". Any other character, including '\r', ends the deletion.
        /// </summary>
        private void SetErrorMessage()
        {
            try
            {
                var text = DictionaryHelper.TryGetDictionaryLine("BackupUsageDontHave");
                for (int i = 0; i < text.Length; i++)
                {
                    if (text[i] == '\n')
                    {
                        for (int j = i + 1; j < text.Length; j++)
                        {
                            if (text[j] == ' ')
                            {
                                text = text.Remove(j, 1);
                                // Steps back because Remove shifts the next character into
                                // position j.
                                j--;
                            }
                            else if (text[j] != '\n')
                            {
                                break;
                            }
                        }
                    }
                }
                tbErrorMessage.Text = text;
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry($"Exception in DashboardCtrl.SetErrorMessage: {exception}",
                    LogDetailLevel.Detailed);
            }
        }

        /// <summary>
        /// Runs on whichever thread raises UpdateProgress, so the UI update is queued with
        /// BeginInvoke.
        /// </summary>
        private void ServiceStatusChanged(ProgressSituation situation)
        {
            if (situation.Status == ProgressSituation.ServiceStatus.empty)
            {
                return;
            }
            // Only a change of action triggers a refresh; an empty status is ignored entirely and
            // does not update _previousAction.
            if (situation.Action == _previousAction)
            {
                return;
            }

            _previousAction = situation.Action;
            Dispatcher.BeginInvoke(new Action(ChangeLastBackupTime));
        }

        private void ChangeLastBackupTime()
        {
            SetLastBackupTime();

            // While a backup is running, the progress indicator replaces the elapsed-time texts,
            // overriding the visibility SetLastBackupTime just set.
            if (Configuration.CurrentUserConfiguration.ProgressSituation.Status == ProgressSituation.ServiceStatus.start)
            {
                tbTimeSinceBackup.Visibility = tbTimeSinceBackupSmall.Visibility = Visibility.Collapsed;
                sBackupIsProgress.Visibility = Visibility.Visible;
            }
            else
            {
                tbTimeSinceBackup.Visibility = tbTimeSinceBackupSmall.Visibility = Visibility.Visible;
                sBackupIsProgress.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// After GetStatistic sets 54, the ticks count down 53, 52, 51…, and every value divisible
        /// by 3 refreshes the elapsed time, about every 30 s. At 0 the fetch runs on this timer
        /// thread and the redraw is queued to the UI thread.
        /// </summary>
        private void OnTimedEvent(Object state)
        {
            _sleepFor--;

            // Zero also passes this check, so a fetching tick refreshes the backup time as well.
            if (_sleepFor % 3 == 0)
            {
                Dispatcher.BeginInvoke(new Action(ChangeLastBackupTime));
            }

            if (_sleepFor > 0)
                return;

            GetStatistic();
            Dispatcher.BeginInvoke(new Action(DrawNewInfografic));
        }
        
        /// <summary>
        /// Picks the unit by elapsed time: under one hour shows whole minutes (45 min gives "45"),
        /// up to 1000 hours whole hours (30 h gives "30"), and above that whole days (1500 h gives
        /// "62").
        /// </summary>
        private void SetLastBackupTime()
        {
            try
            {
                tbTimeSinceBackupSmall.Visibility = Visibility.Visible;

                var hours =
                    (DateTime.Now - Configuration.CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime)
                        .TotalHours;
                if (hours >= 1)
                {
                    // DateTime.MinValue marks no recorded backup; it is tested inside this branch
                    // because its elapsed hours are always large.
                    if (Configuration.CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime == DateTime.MinValue)
                    {
                        tbTimeSinceBackup.Text = "–";
                        tbTimeSinceBackupSmall.Visibility = Visibility.Collapsed;
                    }

                    else if (hours > 1000)
                    {
                        tbTimeSinceBackup.Text =
                            Math.Truncate(
                                    (DateTime.Now - Configuration.CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime)
                                        .TotalDays)
                                .ToString();
                        tbTimeSinceBackupSmall.Text = DictionaryHelper.TryGetDictionaryLine("Days");
                    }

                    else
                    {
                        tbTimeSinceBackup.Text = Math.Truncate(hours).ToString();
                        tbTimeSinceBackupSmall.Text = DictionaryHelper.TryGetDictionaryLine("Hours");
                    }
                }

                else
                {
                    tbTimeSinceBackup.Text =
                        Math.Truncate(
                                (DateTime.Now - Configuration.CurrentUserConfiguration.PersonalSettings.BackupLastBackupTime)
                                    .TotalMinutes).ToString();
                    tbTimeSinceBackupSmall.Text = DictionaryHelper.TryGetDictionaryLine("Minutes");
                }
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry($"Exception in DashboardCtrl.SetLastBackupTime: {exception}",
                    LogDetailLevel.Detailed);
            }
        }

        /// <summary>
        /// Fetches fresh statistics and sets the next interval: 54 ticks (about nine minutes) when
        /// the BackupUsage size equals the previous one, otherwise 1 tick, so polling repeats after
        /// 10 s.
        /// </summary>
        private void GetStatistic()
        {
            // If the fetch throws, this preset keeps the next attempt about nine minutes away.
            _sleepFor = 54;
            try
            {
                var stat = CommunicationManager.GetStatisticsByCategories(false);

                var oldTotal =
                    _statistic?.Statistic.FirstOrDefault(
                        x => x.name == ServerResponseFileTypes.BackupUsage.ToString());
                var newTotal =
                    stat.Statistic.FirstOrDefault(
                        x => x.name == ServerResponseFileTypes.BackupUsage.ToString());

                // A missing BackupUsage entry in either result counts as a change, including the
                // first fetch when _statistic is still null.
                _sleepFor = newTotal != null && oldTotal != null && oldTotal.size == newTotal.size ? 54 : 1;

                // An empty response keeps the previous statistics for drawing, while _sleepFor is
                // already 1, so the next tick retries.
                if (stat.Statistic.Count == 0)
                    return;

                _statistic = stat;
                _statistic?.ClearZero();
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry($"Exception in DashboardCtrl.GetStatistic: {exception}", LogDetailLevel.Detailed);
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void DrawNewInfografic()
        {
            try
            {
                // A TotalStoredFilesCount of 0 swaps the chart for the loading image and error
                // message; a null _statistic shows the chart area.
                if (_statistic != null && _statistic.Statistic != null &&
                    _statistic.Statistic.Any(
                        x =>
                            x.name == ServerResponseFileTypes.TotalStoredFilesCount.ToString() &&
                            x.size == 0))
                {
                    spLoading.Visibility = Visibility.Visible;
                    imgLoad.Visibility = Visibility.Visible;
                    SetErrorMessage();
                    spErrorStub.Visibility = Visibility.Visible;
                    chartControl.Visibility = Visibility.Collapsed;
                    gridChart.Visibility = Visibility.Collapsed;
                }
                else
                {
                    spLoading.Visibility = Visibility.Collapsed;
                    imgLoad.Visibility = Visibility.Collapsed;
                    spErrorStub.Visibility = Visibility.Collapsed;
                    chartControl.Visibility = Visibility.Visible;
                    gridChart.Visibility = Visibility.Visible;
                }

                chartControl.Series.Clear();
                var points = new List<ChartValues>();
                var pieSerie = new PieSeries();

                long backedupUsed = 0;
                if (_statistic != null)
                {
                    foreach (var item in _statistic.Statistic)
                    {
                        if (item.name == ServerResponseFileTypes.TotalStoredFilesCount.ToString())
                        {
                            // Counts above 10 000 are shown in thousands with two decimals, e.g.
                            // 25 000 becomes "25.00", and the small suffix block is revealed.
                            tbFilesBackedUpUsed.Text = item.size > 10000
                                ? (item.size/1000.0).ToString("F2")
                                : item.size.ToString();

                            tbFilesBackedUpSmallUsed.Visibility = item.size > 10000
                                ? Visibility.Visible
                                : Visibility.Collapsed;
                        }
                        else if (item.name != ServerResponseFileTypes.BackupUsage.ToString() && item.name != ServerResponseFileTypes.currentOverall.ToString())
                        {
                            backedupUsed += item.size;
                            points.Add(new ChartValues
                            {
                                Key = item.name,
                                Label = DictionaryOfTypes.GetDictionary()[item.name],
                                Value = item.size
                            });
                        }
                    }
                }

                if (_statistic != null && _statistic.Statistic != null &&
                    _statistic.Statistic.FirstOrDefault(
                        x => x.name == ServerResponseFileTypes.BackupUsage.ToString()) != null)
                {

                    // The free-space slice is BackupUsage minus the category sizes: usage 100 with
                    // slices of 30 and 20 gives 50.
                    points.Add(new ChartValues
                    {
                        Key = ServerResponseFileTypes.BackupFreeSpace.ToString(),
                        Label = DictionaryOfTypes.GetDictionary()[ServerResponseFileTypes.BackupFreeSpace.ToString()],
                        Value =
                            _statistic.Statistic.FirstOrDefault(
                                x => x.name == ServerResponseFileTypes.BackupUsage.ToString()).size -
                            backedupUsed
                    });

                    SetStorageUsed(Functions.FormatSize2(_statistic.Statistic
                        .FirstOrDefault(x => x.name == ServerResponseFileTypes.BackupUsage.ToString()).size));
                }

                pieSerie.DependentValuePath = "Value";
                pieSerie.IndependentValuePath = "Label";
                pieSerie.ItemsSource = points;

                var sumOfdata = points.Sum(x => x.Value);
                double total = 0;
                // When all values sum to zero, labels, legend and palette keep their previous
                // content and no series is added.
                if (sumOfdata != 0)
                {
                    gChartLables.Children.Clear();
                    Thickness previousElement = new Thickness();
                    Thickness firstElement = new Thickness();
                    for (int i = 0; i < points.Count; i++)
                    {
                        var item = points[i];
                        // angle is half the slice's share of the circle; total accumulates radians
                        // clockwise from the top, adding one half before placing the label at the
                        // slice's middle and the other half after. For slices 75 and 25, the first
                        // label sits at 0.75π, about (113, 110) px, lower right; the second at
                        // 1.75π, about (-113, -110), upper left.
                        var angle = ((double)item.Value / 2) / sumOfdata;

                        // Slices under 0.6% of the total get no label; 4π times the half share
                        // equals the whole slice angle, so later labels stay aligned.
                        if (angle < 0.003)
                        {
                            total += 4 * Math.PI * angle;
                            continue;
                        }

                        angle = 2 * Math.PI * angle;
                        total += angle;

                        // Radius 160 horizontally and 155 vertically; the -π/2 shift puts zero at
                        // the top, and because screen y grows downward, angles advance clockwise.
                        var offsetLable = new Thickness
                        {
                            Left = Math.Cos(total - (Math.PI / 2)) * 160,
                            Top = Math.Sin(total - (Math.PI / 2)) * 155,
                            Right = 0,
                            Bottom = 0
                        };

                        // Skips a label that would fall within 25 px of the last placed one. Both
                        // half-angles are added, so later labels stay on their own
                        // slices.
                        if (Math.Abs(offsetLable.Left - previousElement.Left) < 25 &&
                            Math.Abs(offsetLable.Top - previousElement.Top) < 25)
                        {
                            total += angle;
                            continue;
                        }

                        if (i == 0)
                        {
                            firstElement = offsetLable;
                        }

                        // The last label is also dropped when it would crowd the first one beside
                        // it. If the first point got no label, firstElement stays at (0,0) and
                        // this test never matches, since labels sit at least 155 px out.
                        if (i == points.Count - 1 && Math.Abs(offsetLable.Left - firstElement.Left) < 25 &&
                            Math.Abs(offsetLable.Top - firstElement.Top) < 25)
                        {
                            total += angle;
                            continue;
                        }

                        previousElement = offsetLable;

                        var lableTextBlock = new TextBlock
                        {
                            Margin = previousElement,
                            Text = $"{Math.Round(item.Value / (double)sumOfdata * 100):0}" + @"%",
                            Style = Application.Current.FindResource("DashboardInfograficProcentTextBlock") as Style
                        };

                        gChartLables.Children.Add(lableTextBlock);

                        total += angle;
                    }

                    spLoading.Visibility = Visibility.Hidden;
                    imgLoad.Visibility = Visibility.Collapsed;

                    var colors = new Collection<ResourceDictionary>();
                    spLegend.Children.Clear();
                    // Legend buttons and slice colours share a 1-based index, so button brush
                    // "InfograficGreenBrush" n pairs with "ColumnSeriesStyle" n. A missing style
                    // makes FindResource throw, which the catch below logs, leaving the chart
                    // without a series.
                    for (var index = 0; index < points.Count; index++)
                    {
                        var legendButton = new Button
                        {
                            Content = points[index].Label,
                            Tag = points[index].Key
                        };
                        
                        legendButton.SetResourceReference(BackgroundProperty, "InfograficGreenBrush" + (index + 1));
                        legendButton.Style = (Style)FindResource("LegendItemButtonStyle");
                        legendButton.Click += LegendItemBtnClick;
                        spLegend.Children.Add(legendButton);

                        colors.Add(new ResourceDictionary
                        {
                            {"DataPointStyle", (Style) FindResource("ColumnSeriesStyle" + (index + 1))}
                        });
                    }
                    chartControl.Palette = colors;

                    // A new series is built on each draw after Series.Clear, so the handler is
                    // attached once per series.
                    pieSerie.SelectionChanged += PieSerieOnSelectionChanged;
                    pieSerie.IsSelectionEnabled = true;
                    chartControl.Series.Add(pieSerie);
                }
            }
            catch (Exception exception)
            {
                LogWriter.LogEntry("Error: Problems inb statistics:" + exception, LogDetailLevel.Minimal);
            }
        }

        private void PieSerieOnSelectionChanged(object sender, SelectionChangedEventArgs selectionChangedEventArgs)
        {
            // Deselection with no added item is ignored; only the first selected ChartValues
            // raises OpenTopFiles, with its key.
            if (selectionChangedEventArgs.AddedItems.Count == 0)
                return;
            var item = (ChartValues)selectionChangedEventArgs.AddedItems[0];

            OpenTopFiles?.Invoke(item.Key);
        }

        /// <summary>
        /// One slice and legend entry: Key is the type name passed to OpenTopFiles, Label the
        /// localized text shown, Value the size behind the slice and its percentage.
        /// </summary>
        public class ChartValues
        {
            public string Key { get; set; }
            public long Value { get; set; }
            public string Label { get; set; }
        }

        private void LegendItemBtnClick(object sender, RoutedEventArgs routedEventArgs)
        {
            if (OpenTopFiles == null)//if not open top files nothing
                return;

            // Tag holds the point's Key, set when the legend was built.
            if (((Button)sender).Tag != null)
            {
                var key = ((Button)sender).Tag.ToString();
                OpenTopFiles(key);
            }
            else
            {
                OpenTopFiles(null);
            }
        }
    }
}
