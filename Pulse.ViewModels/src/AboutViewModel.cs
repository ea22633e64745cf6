/*
 * Supplies the about screen with a version string and a fixed list of third-party library credits,
 * each naming its license.
 */
using Pulse.ViewModels.Base;
using Pulse.ViewModels.Licenses;
using System.Collections.ObjectModel;
using Xamarin.Essentials;

namespace Pulse.ViewModels
{
    public class AboutViewModel : BaseViewModel
    {
        #region Properties

        /// <summary>
        /// When the build string already contains a dot it is returned alone; otherwise the version
        /// string is prefixed. For example, version "1.4" with build "27" gives "1.4.27", while
        /// build "1.4.27" is returned unchanged.
        /// </summary>
        public string VersionNumber
        {
            get
            {
                if (AppInfo.BuildString.Contains("."))
                {
                    return AppInfo.BuildString;
                }
                else
                {
                    return AppInfo.VersionString + "." + AppInfo.BuildString;
                }
            }
        }

        public ObservableCollection<ThirdPartyLibrary> ThirdPartyLibraries { get; private set; } = new ObservableCollection<ThirdPartyLibrary>()
        {
            new ThirdPartyLibrary() { Name = "FluentValidation", Copyright = string.Empty, License = License.Apache20 },
            new ThirdPartyLibrary() { Name = "Material Design icons by Google", Copyright = string.Empty, License = License.Apache20 },
            new ThirdPartyLibrary() { Name = "NewtonSoft.Json", Copyright = "Copyright (c) 2007 James Newton-King", License = License.MIT },
            new ThirdPartyLibrary() { Name = "Visual Studio App Center SDK for .NET", Copyright = "Copyright (c) Microsoft Corporation\n\nAll rights reserved.", License = License.MIT },
            new ThirdPartyLibrary() { Name = "Xamarin Components for Android Support Libraries", Copyright = "Copyright (c) .NET Foundation Contributors", License = License.MIT },
            new ThirdPartyLibrary() { Name = "Xamarin SDK", Copyright = string.Empty, License = License.MIT },
            new ThirdPartyLibrary() { Name = "Xamarin.Essentials", Copyright = "Copyright (c) Microsoft Corporation", License = License.MIT }
        };

        #endregion
    }
}
