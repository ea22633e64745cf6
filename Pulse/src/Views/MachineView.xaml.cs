/*
 * Code-behind for a machine page: it binds a view model and, when the tab named "History" is
 * selected, refreshes its graph speeds, passing any exception to MsAppCenter.TrackError.
 */
using System;
using Pulse.Models;
using Pulse.ViewModels;
using Syncfusion.XForms.TabView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Pulse.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MachineView : ContentPage
	{
		private MachineViewModel _viewModel;
		public MachineView() : this(new MachineViewModel(new Machine()))
		{
			
		}
		
		public MachineView(MachineViewModel viewModel)
		{
			InitializeComponent();
			BindingContext = _viewModel = viewModel;
		}

		private void SfTabView_SelectionChanged(object sender, Syncfusion.XForms.TabView.SelectionChangedEventArgs e)
		{
			try
			{
				// Matched by the tab's Name string, so renaming that tab stops the refresh.
				if (e.Name == "History")
				{
					_viewModel.RefreshGraphSpeeds();
				}
			}
			catch (Exception exception)
			{
				MsAppCenter.TrackError(exception);
			}
        }
	}
}
