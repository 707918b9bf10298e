/*
 * Shows an about window whose labels hold the running program's file name and the executing
 * assembly's version; the OK button closes it.
 */
namespace IDTEST500.Controls
{
	/// <summary>
	/// Interaktionslogik für Info.xaml
	/// </summary>
	public partial class Info : System.Windows.Window
	{
		public Info()
		{
			this.InitializeComponent();
			// Replace removes every ".exe" occurrence, so "IDTEST500.exe" is shown as "IDTEST500".
			this.lbName.Content = System.AppDomain.CurrentDomain.FriendlyName.Replace(".exe", "");
			this.lbPVersion.Content = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
		}

		private void btnOK_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			this.Close();
		}

		#region Private Events

		private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
		{
			System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}

		#endregion
	}
}
