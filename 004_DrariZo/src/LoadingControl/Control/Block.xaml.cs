/*
 * Code-behind for a XAML control; the constructor only loads its markup.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Resources;

namespace LoadingControl.Control
{
    public partial class Block
    {
        public Block()
        {
            InitializeComponent();
        }
    }
}
