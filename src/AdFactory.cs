/*
 * Decides whether the app shows ads and builds the ad control that pages place. ShowAds combines
 * the license's trial flag with a stored "trialmode" setting. Both ShowAds and IsTrial work out
 * their answer once and keep it in static fields for the rest of the process. Pages check ShowAds
 * before they call CreateAd.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Microsoft.Advertising.Mobile.UI;
using Microsoft.Phone.Controls;
using System.IO.IsolatedStorage;

namespace WPReddit
{
    public class AdFactory
    {
        const string realAdUnitId = "YOUR_AD_UNIT_ID";
        const string realAppId = "YOUR_APPLICATION_ID";

        public enum Size
        {
            Full,
            Small,
            Text,
        }

        static Microsoft.Phone.Marketplace.LicenseInformation li = new Microsoft.Phone.Marketplace.LicenseInformation();
        static IsolatedStorageSettings settings = IsolatedStorageSettings.ApplicationSettings;

        static bool checkedTrial = false;
        static bool isTrial = true;
        static bool showAds = true;
        static bool checkedTrialSetting = false;

        public static bool IsTrial
        {
            get
            {
                // The license is queried on the first read only; later reads return the cached
                // flag.
                if (!checkedTrial)
                {
                    isTrial = li.IsTrial();
                    checkedTrial = true;
                }
                return isTrial;
            }
        }

        public static bool IsFreeVersion 
        {
            get
            {
                return false;
            }
        }



        /// <summary>
        /// true for the free version, during the trial, or when the trial mode setting is on
        /// </summary>
        public static bool ShowAds
        {
            get
            {
                // Computed on the first read only, so a later change to the trialmode setting or
                // to the license is not seen until the process restarts.
                if (!checkedTrialSetting)
                {
                    checkedTrialSetting = true;
                    var trialMode = false;
                    // A stored value that is not a bool leaves trialMode false.
                    if (settings["trialmode"] is bool)
                    {
                        trialMode = (bool)settings["trialmode"];
                    }
                    // The || binds before ?:, so ads show whenever the app is free or in trial;
                    // otherwise the setting decides, e.g. a paid, non-trial install with trialmode
                    // true still shows ads.
                    showAds = IsFreeVersion || IsTrial ? true : trialMode;
                }
                return showAds;
            }
        }



        public static AdControl CreateAd(Size size)
        {
            // TestMode is a static property of AdControl, and each call sets it to false again.
            AdControl.TestMode = false;
            var ad = new AdControl(realAppId, realAdUnitId, AdModel.Contextual, true);
            return ad;
        }
    }
}
