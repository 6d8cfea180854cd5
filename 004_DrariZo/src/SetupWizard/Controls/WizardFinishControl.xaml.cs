/*
 * Final wizard step: shows the branding logo, and on Next it forces a full backup, refreshes
 * category statistics, starts a backup when LicenseSpaceState is true and then raises btnNextClick
 * for the host.
 */
using Backup;
using Communication;
using System;
using System.Windows;
using System.Windows.Controls;

namespace DrariZo.SetupWizard.Controls
{
  /// <summary>
  /// Логика взаимодействия для WizardFinishControl.xaml
  /// </summary>
  public partial class WizardFinishControl : UserControl
  {
    public event EventHandler btnNextClick;

    public WizardFinishControl()
    {
      this.InitializeComponent();

      this.wizardFinishLogo.Source = Branding.WizardFinishLogo;
    }

    private void BtnNext_Click(object sender, RoutedEventArgs e)
    {
        // Stays disabled while these calls run and is re-enabled after the btnNextClick handlers
        // return.
        this.BtnNext.IsEnabled = false;

        BackupManager.ForceFullBackup();

        CommunicationManager.GetStatisticsByCategories(false);
        if (SystemStatusHelper.LicenseSpaceState)
        {
            CommunicationManager.StartBackup();
        }
        btnNextClick(this, e);

        this.BtnNext.IsEnabled = true;
    }
  }
}
