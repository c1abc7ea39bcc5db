using System;
using System.Windows;
using System.Windows.Threading;

namespace Licensing;

/// <summary>
/// Reminds the user, at most once a day while the program runs, that the stored licence ends
/// within a few days. It only reads the licence.
/// </summary>
public static class LicenseReminder
{
    private const int DaysBeforeEnd = 7;
    private static DateTime lastReminded;

    public static void StartReminder(string caption)
    {
        // The first check waits a little so it does not hold up the start; later ones run hourly.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
        timer.Tick += (_, _) =>
        {
            timer.Interval = TimeSpan.FromHours(1);
            if (lastReminded == DateTime.Today
                || !LicenseStore.TryParseLicense(LicenseStore.LoadLicenseKey(), out LicenseRecord record)
                || !record.ValidUntilDate.HasValue)
                return;
            int daysLeft = (record.ValidUntilDate.Value.Date - DateTime.Today).Days;
            if (daysLeft < 0 || daysLeft > DaysBeforeEnd)
                return;
            lastReminded = DateTime.Today;
            MessageBox.Show($"Bản quyền hết hạn ngày {record.ValidUntilDate.Value:dd/MM/yyyy} (còn {daysLeft} ngày). Hãy gia hạn để tiếp tục dùng phần mềm.",
                caption, MessageBoxButton.OK, MessageBoxImage.Information);
        };
        timer.Start();
    }
}
