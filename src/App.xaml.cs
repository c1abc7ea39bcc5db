using System.Threading.Tasks;
using System.Windows;
using Licensing;

namespace TraGiaVatLieu;

public partial class App : Application
{
    /// <summary>
    /// Registers window fitting before base startup so windows created from StartupUri are covered
    /// too.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        WindowFitter.RegisterLoadedHandler();

        // Làm sạch package cập nhật/tải xuống cũ ở nền để startup vẫn nhẹ.
        _ = Task.Delay(5000).ContinueWith(
            _ => CapNhatPhanMem.DeleteMatchingFiles(System.AppContext.BaseDirectory));

        base.OnStartup(e);
    }
}
