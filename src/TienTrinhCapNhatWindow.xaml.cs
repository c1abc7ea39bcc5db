/*
 * Installs a release once the window has loaded and mirrors progress reports into two labelled
 * bars. On success it shows a message, pauses, opens the target path and shuts the application
 * down. On failure it shows the error and reveals a close button. Close requests are refused while
 * _preventClose is set.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using AppResources = global::Resources.AppResources;


namespace TraGiaVatLieu;

public partial class TienTrinhCapNhatWindow : Window
{
	private readonly BanPhatHanh _release;

	private readonly string _targetPath;

	/// <summary>
	/// Starts true so the window cannot be closed mid-install; OnWindowClosing cancels any close
	/// request while it holds.
	/// </summary>
	private bool _preventClose = true;
	public TienTrinhCapNhatWindow(BanPhatHanh release, string target)
	{
		InitializeComponent();
		_release = release;
		_targetPath = target;
		TitleText.Text = (release.Name.Length > 0 ? release.Name : AppResources.aD()) + AppResources.Ct() + CapNhatPhanMem.FormatVersion(release.ParsedVersion);
		TotalLabel.Text = AppResources.CV();
		StepLabel.Text = AppResources.c();
		Loaded += OnLoaded;
	}

	private void OnWindowMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ButtonState == MouseButtonState.Pressed)
		{
			DragMove();
		}
	}

	private async Task RunUpdateAsync()
	{
		// Progress created on the UI thread posts each report back to that thread, so
		// OnProgressChanged can set controls directly.
		IProgress<TienDoCapNhat> progress = new Progress<TienDoCapNhat>(OnProgressChanged);
		try
		{
			await CapNhatPhanMem.InstallUpdateAsync(_release, _targetPath, progress, CancellationToken.None);
			TotalProgressBar.Value = 100.0;
			StepProgressBar.Value = 100.0;
			TotalLabel.Text = AppResources.dW();
			StepLabel.Text = AppResources.c();
			ShowMessage(success: true, AppResources.dw() + CapNhatPhanMem.FormatVersion(_release.ParsedVersion) + AppResources.dX());
			await Task.Delay(1200);
			CapNhatPhanMem.OpenPath(_targetPath);
			// Cleared before Shutdown so the closing of this window is not cancelled.
			_preventClose = false;
			Application.Current.Shutdown();
		}
		catch (Exception ex)
		{
			// UnauthorizedAccessException gets a different suffix than other errors.
			ShowMessage(success: false, AppResources.dx() + ex.Message + (ex is UnauthorizedAccessException ? AppResources.c() : AppResources.dY()));
			CloseButton.Visibility = Visibility.Visible;
		}
		finally
		{
			// Also runs after a failure, so the revealed close button can actually close the
			// window.
			_preventClose = false;
		}
	}

	private void ShowMessage(bool success, string message)
	{
		MessageText.Text = message;
		MessageText.Foreground = success ? (Brush)FindResource(AppResources.Cv()) : Brushes.IndianRed;
		MessageText.Visibility = Visibility.Visible;
	}

	private void OnWindowClosing(object sender, CancelEventArgs e)
	{
		if (_preventClose)
		{
			e.Cancel = true;
		}
	}

	private void OnCloseClick(object sender, RoutedEventArgs e)
	{
		Close();
	}

	private async void OnLoaded(object sender, RoutedEventArgs e)
	{
		await RunUpdateAsync();
	}

	private void OnProgressChanged(TienDoCapNhat progress)
	{
		TotalLabel.Text = progress.NhanTong;
		TotalProgressBar.Value = progress.PhanTramTong;
		StepLabel.Text = progress.NhanBuoc;
		StepProgressBar.Value = progress.PhanTramBuoc;
	}
}
