/*
 * Connects MvvmLight's SimpleIoc container to ServiceLocator and exposes view models for XAML
 * binding. The constructor must run before any property or InvokeStartup is used, because it
 * registers the three view models. Registration is skipped in design mode.
 */
using CommonServiceLocator;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Ioc;
using HelpModels;
using MainWindowModels;
using SettingsViewModels;

namespace ServiceLocation
{
	internal class ViewModelLocator
	{
		#region Constructors

		public ViewModelLocator()
		{
			ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

			//Registers
			if (!ViewModelBase.IsInDesignModeStatic)
			{
				SimpleIoc.Default.Register<MainViewModel>();
                SimpleIoc.Default.Register<SettingsViewModel>();
				SimpleIoc.Default.Register<UpdateViewModel>();
			}
		}
		#endregion

		#region Binding Properties

		public SettingsViewModel OptionsControl
		{
			get
			{
				// SimpleIoc returns the same default instance on each call, so every binding
				// shares one SettingsViewModel.
				return ServiceLocator.Current.GetInstance<SettingsViewModel>();
			}
		}
		
		public UpdateViewModel HelpControl
		{
			get {

				return ServiceLocator.Current.GetInstance<UpdateViewModel>();
			}

		}

        #endregion

        public static void InvokeStartup()
        {
            var viewModel = ServiceLocator.Current.GetInstance<MainViewModel>();
            viewModel.Cleanup();
        }
    }
}
