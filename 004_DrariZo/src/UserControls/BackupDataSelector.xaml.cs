/*
 * A WPF user control that, on construction, builds a fixed list of three backup rule items and
 * binds it to its rules grid. The constructor must call InitializeComponent before ShowList,
 * because ShowList writes to dgRules, which only exists once the XAML has loaded. Any exception
 * while filling the grid is logged rather than rethrown, so the control still appears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using Common.Backup;
using Common.Logger;


namespace DrariZo.UserControls
{
    /// <summary>
    /// Interaction logic for BackupDataSelector.xaml
    /// </summary>
    public partial class BackupDataSelector : UserControl
    {

        #region PUBLIC PROPERTIES

        public bool UseCustomSelection { get; set; } = false;

        #endregion

        #region PRIVATE FIELDS

        /// <summary>
        /// The same list instance bound as the grid's ItemsSource. List does not raise change
        /// notifications, so adding or removing items later will not refresh the grid by itself.
        /// </summary>
        List<BackupRuleItem> rules;

        #endregion

        #region CONSTRUCTORS

        public BackupDataSelector()
        {
            InitializeComponent();
            ShowList();
        }

        #endregion

        #region PRIVATE METHODS 

        private void btCancel_OnClick( object sender, RoutedEventArgs e )
        {
        }

        private void btSaveRule_OnClick( object sender, RoutedEventArgs e )
        {
        }

        #endregion

        #region HELPER METHODS

        private void ShowList()
        {
            try
            {

                rules = new List<BackupRuleItem>()
                        {
                            new BackupRuleItem()
                            {
                                // The first rule is locked and excluded, while the other two are
                                // unlocked and included.
                                IsLocked = true,
                                IsIncluded = false,
                                Text = "Program defaluts"
                            },
                            new BackupRuleItem()
                            {
                                IsLocked = false,
                                IsIncluded = true,
                                Text = "Desktop"
                            },
                            new BackupRuleItem()
                            {
                                IsLocked = false,
                                IsIncluded = true,
                                Text = "File size is Larger than 500 MB"
                            }
                        };

                dgRules.ItemsSource = rules;
            }
            catch( Exception ex )
            {
                // Concatenating the exception writes its full ToString text, stack trace included.
                // The grid then keeps no items source.
                LogWriter.LogEntry( "Error: Could not show backup rules:" + ex );
            }
        }

        #endregion
    }
}
