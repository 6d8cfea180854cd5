/*
 * Window shell that shows one DialogContent at a time. Setting ContentItem replaces the grid's
 * children and copies the content's title to the window, and the getter casts the grid's first
 * child back.
 */
using System.Windows;
using System.Windows.Controls;

namespace DrariZo
{
    /// <summary>
    /// Interaction logic for DialogWindowContainer.xaml
    /// </summary>
    public partial class DialogWindowContainer
    {
        public DialogContent ContentItem
        {
            get { return (DialogContent)gItem.Children[0]; }
            set
            {
                gItem.Children.Clear();
                gItem.Children.Add(value);
                Title = value.Title;
            }
        }

        public DialogWindowContainer()
        {
            InitializeComponent();
            Icon = Branding.MainWindowIcon;
        }
    }

    public class DialogContent : UserControl
    {
        public string Title { get; set; }
    }
}
