/*
 * macOS implementation of the UI interface. It exits the application, asks the user for access
 * through an alert sheet, and passes session-count changes to the view controller. UiAskForAccess
 * builds and shows the alert on the main thread, then blocks the calling thread. It polls a shared
 * local variable until the sheet's callback stores an answer, and maps the button response codes
 * to access results.
 */
using System;
using AppKit;
using ixratia;
using ProviderSystem;
using Foundation;

namespace syroTra
{
    class LanlalixUiMacOs : ILanlalixUI
    {
        public void ExitApplication()
        {
            BRABENIA.App.Exit();
        }

        public AskForAccessResult UiAskForAccess(string appName, bool showAlwayAllow)
        {
            // Unknown works as the "no answer yet" marker. The wait loop below only ends once the
            // sheet callback replaces it with another value.
            AskForAccessResult resAccess = AskForAccessResult.Unknown;
            try
            {
                // The alert is built and shown on the main thread. Its answer arrives later
                // through the BeginSheetForResponse callback, which is why the caller has to wait
                // afterwards.
                ViewController.Instance.InvokeOnMainThread(delegate
                {
                    NSApplication.SharedApplication.ActivateIgnoringOtherApps(true);
                    string appMsg = $"{LanlalixLanguageManager.GetLangText("access", "labelHeader")}\n\n{LanlalixLanguageManager.GetLangText("access", "labelTagAppName")} {appName}";
                    NSAlert nsAlert = new NSAlert
                    {
                        AlertStyle = NSAlertStyle.Informational,
                        InformativeText = appMsg,
                        MessageText = LanlalixLanguageManager.GetLangText("access", "title")
                    };
                    // Button order sets the response codes: the first button returns 1000, the
                    // second 1001 and the third 1002. With showAlwayAllow the buttons are OK=1000,
                    // Always=1001 and Cancel=1002. Without it they are OK=1000 and Cancel=1001.
                    nsAlert.AddButton(LanlalixLanguageManager.GetLangText("access", "buttonOK"));
                    if (showAlwayAllow)
                    {
                        nsAlert.AddButton(LanlalixLanguageManager.GetLangText("access", "buttonOkAlways"));
                    }
                    nsAlert.AddButton(LanlalixLanguageManager.GetLangText("access", "buttonCancel"));
                    nsAlert.BeginSheetForResponse(null, result =>
                    {
                        switch (result)
                        {
                            case 1000:
                                resAccess = AskForAccessResult.AccessGratedByUserOnce;
                                break;
                            // Code 1001 means "always allow" only when that extra button was
                            // added. Otherwise it is the Cancel button, so access is denied.
                            case 1001:
                                if (showAlwayAllow)
                                {
                                    resAccess = AskForAccessResult.AccessGratedByUserPermanent;
                                }
                                else
                                {
                                    resAccess = AskForAccessResult.AccessDeniedByUser;
                                }
                                break;
                            // Covers Cancel when three buttons are shown (1002), and any other
                            // response code.
                            default:
                                resAccess = AskForAccessResult.AccessDeniedByUser;
                                break;
                        }
                        // After any answer, the main window is minimized again.
                        ViewController.Instance.View.Window.PerformMiniaturize(null);
                        Console.WriteLine("Alert Result: {0}", result);
                    });
                });
            }
            catch (Exception ex)
            {
                // If showing the dialog throws, the method returns Unknown at once and does not
                // wait.
                BRABENIA.App.Log.Error("#Error showing the access dialog: " + ex.Message);
                return resAccess;
            }
            // wait for alert box result
            do
            {
                // Checks every 100 ms for the value written by the sheet callback, which captures
                // resAccess.
                System.Threading.Thread.Sleep(100);
            } while (resAccess == AskForAccessResult.Unknown);
            return resAccess;
        }

        public void NotifyLanlalixSessionsChanged(int lanlalixSessionCount)
        {
            ViewController.Instance.NotifyLanlalixSessionsChanged(lanlalixSessionCount);
        }
    }
}
