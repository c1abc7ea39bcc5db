/*
 * Offers an available release to the user. It shows the release name (or a fallback resource
 * string when the name is empty) with its formatted version, shows the notes only when there are
 * any, and shows the installed version. Update sets DialogResult to true and Cancel sets it to
 * false.
 */
using System.Windows;
using System.Windows.Input;
using Licensing;
using AppResources = global::Resources.AppResources;


namespace TraGiaVatLieu;

public partial class MoiCapNhatWindow : Window
{
	public MoiCapNhatWindow(BanPhatHanh release)
	{
		InitializeComponent();
		WindowFitter.TrackWindow(this);
		TitleText.Text = (release.Name.Length > 0 ? release.Name : AppResources.aD()) + AppResources.Ct() + CapNhatPhanMem.FormatVersion(release.ParsedVersion);
		NotesText.Text = release.Notes;
		NotesText.Visibility = release.Notes.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
		VersionText.Text = AppResources.CU() + CapNhatPhanMem.FormatVersion(CapNhatPhanMem.PhienBanHienTai);
	}

	private void OnDragAreaMouseDown(object sender, MouseButtonEventArgs e)
	{
		if (e.ButtonState == MouseButtonState.Pressed)
		{
			DragMove();
		}
	}

	private void OnCancelClick(object sender, RoutedEventArgs e)
	{
		DialogResult = false;
	}

	private void OnUpdateClick(object sender, RoutedEventArgs e)
	{
		DialogResult = true;
	}
}
