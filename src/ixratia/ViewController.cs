/*
 * Starts the app core when the view loads, fills the window's boxes, labels, buttons and language
 * combo with texts from the language manager, and shows the session count as a status icon and
 * text. The constructor stores itself in the static Instance. NotifyLanlalixSessionsChanged sends
 * its UI work to the main thread. Choosing a language sets the active language and reruns
 * SetupLanguage, which rebuilds the combo and refreshes the status from the session manager's list
 * count. The two button handlers either clear stored auth data and report the result in a modal
 * alert, or open the system-info URL in a browser.
 */
using System;
using AppKit;
using Foundation;
using ObjCRuntime;
using syroTra;
using BRABENIA;
using System.Reflection;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

using NetCoreServer;

namespace ixratia;

[Register("ViewController")]
public class ViewController : NSViewController
{
	/// <summary>
	/// Static handle to a controller, overwritten by each constructed instance, so it refers to the
	/// most recently created one.
	/// </summary>
	public static ViewController Instance;

	protected ViewController(NativeHandle handle) : base(handle) // Konstruktor zum Laden der ViewController vom Controller
	{
		Instance = this;
	}

	public override void ViewDidLoad()
	{
		base.ViewDidLoad();

		// Do any additional setup after loading the view.

		StartLanlalix();
		Version appVersion = typeof(ViewController).Assembly.GetName().Version;
		NSString versionShort = (NSString)NSBundle.MainBundle.InfoDictionary["CFBundleShortVersionString"];
		NSString versionBundle = (NSString)NSBundle.MainBundle.InfoDictionary["CFBundleVersion"];
	}

	public override void ViewWillAppear() 
	{
		base.ViewWillAppear();
		NSApplication.CheckForEventAndDelegateMismatches = false;

		View.Window.WillClose += (sender, e) =>
		{
			return;
		};
		View.Window.Title = "ixratia";
	}

	public override void ViewDidDisappear() 
	{
		base.ViewDidDisappear();
	}

	public override NSObject RepresentedObject
	{
		get
		{
			return base.RepresentedObject;
		}
		set
		{
			base.RepresentedObject = value;
			// Update the view, if already loaded.
		}
	}

	public void StartLanlalix()
	{
		// Temporary text only: StartLanlalix goes on to SetupLanguage after App.Init, and
		// SetupLanguage ends by calling NotifyLanlalixSessionsChanged, which overwrites this
		// label.
		labelStatus.StringValue = "Wird gestartet....";
		App.Init();
		SetupLanguage();
	}

	public void NotifyLanlalixSessionsChanged(int lanlalixSessionCount)
	{
		// AppKit views must be changed on the main thread; wrapping the body in InvokeOnMainThread
		// lets this method be called from any thread.
		InvokeOnMainThread(() => {
			string imgName = "";
			string statusText = "";
			// A count of -1 shows the error icon, 0 shows connected, and 1 uses the singular
			// active text. Every other value, including 2 or more and negatives other than -1,
			// uses active_n with the count as format argument 0. For example, 3 fills the active_n
			// placeholder with 3.
			switch (lanlalixSessionCount)
			{
				case -1:
					imgName = "lanlalix_error";
					statusText = "Internal Error";
					break;
				case 0:
					imgName = "lanlalix_ok";
					statusText = LanlalixLanguageManager.GetLangText("status", "connected");
					break;
				case 1:
					imgName = "lanlalix_accessing";
					statusText = LanlalixLanguageManager.GetLangText("status", "active_1");
					break;
				default:
					imgName = "lanlalix_accessing";
					statusText = String.Format(LanlalixLanguageManager.GetLangText("status", "active_n"), lanlalixSessionCount);
					break;
			}
			imageStatus.Image = NSImage.ImageNamed(imgName);
			labelStatus.StringValue = statusText;
		});
	}

	public void SetupLanguage()
	{
		groupBoxStatus.SetTitleWithMnemonic(LanlalixLanguageManager.GetLangText("main", "labelHeaderStatus"));
		groupBoxConfig.SetTitleWithMnemonic(LanlalixLanguageManager.GetLangText("main", "labelHeaderOptions"));
		groupBoxVersion.SetTitleWithMnemonic(LanlalixLanguageManager.GetLangText("main", "labelHeaderAbout"));

		labelLanlalixVersion.StringValue = "lanlalix V." + ParameterManager.GetLanlalixVersion();
		labelLanguage.StringValue = LanlalixLanguageManager.GetLangText("main", "labelTagLanguage");
		buttonClearAuthData.SetTitleWithMnemonic(LanlalixLanguageManager.GetLangText("main", "buttonClearAuthData"));
		buttonSystemInfo.SetTitleWithMnemonic(LanlalixLanguageManager.GetLangText("main", "buttonSysInfo"));

		// setup language combo
		LanguageObj actLang = LanlalixLanguageManager.GetActiveLangObj();
		List<LanguageObj> langList = LanlalixLanguageManager.GetLangList();
		// Sets the active language to the list's own entry whose id equals the current id,
		// ignoring case. If no entry matches, nothing is set here.
		foreach (LanguageObj l in langList)
		{
			if (l.id.ToLower() == actLang.id.ToLower())
			{
				LanlalixLanguageManager.SetActiveLanguage(l);
			}
		}
		// Cleared first because SetupLanguage also runs on every language change, and the Add
		// calls below would otherwise append duplicate entries.
		comboLanguage.RemoveAll();

		int n = 0;
		foreach (LanguageObj l in langList)
		{
			comboLanguage.Add(new NSString(l.language));
			// Matches on the display name, not the id, using actLang as it was read before the
			// loop above. n is the index of the item just added.
			if (l.language == actLang.language)
			{
				comboLanguage.SelectItem(n); 
			}
			n++;
		}

		//update lanlalix session count
		NotifyLanlalixSessionsChanged(SessionManager.__sessionManager._sessionList.Count);
	}

	[Export ("onButtonClearAuthDataClicked:")]
	private void onButtonClearAuthDataClicked(NSObject sender)
	{
		try
		{
			// Returns a count, which becomes format argument 0 of the success text. Any exception
			// is logged and replaced by the localized error alert; the exception details are not
			// shown to the user.
			int n = StoredAuthDataManager.ClearAllAuthDataSets();
			string text = String.Format(LanlalixLanguageManager.GetLangText("main", "msg.ClearAuthData.ok.Text"), n);
			NSAlert alert = new NSAlert();
			alert.AlertStyle = NSAlertStyle.Informational;
			alert.InformativeText = text;
			alert.MessageText = LanlalixLanguageManager.GetLangText("main", "msg.ClearAuthData.ok.Caption");
			// RunModal blocks until the user dismisses the alert.
			alert.RunModal();
		}
		catch (Exception)
		{
			App.Log.Error("#Exception in FormMain.buttonClearAuthData_Click()");
			NSAlert alert = new NSAlert();
			alert.AlertStyle = NSAlertStyle.Informational;
			alert.InformativeText = LanlalixLanguageManager.GetLangText("main", "msg.ClearAuthData.error.Text");
			alert.MessageText = LanlalixLanguageManager.GetLangText("main", "msg.ClearAuthData.error.Caption");
			alert.RunModal();
		}
	}

	[Export("onButtonSystemInfoClicked:")]
	private void onButtonSystemInfoClicked(NSObject sender)
	{
		BrabeniaTools.OpenBrowser(ParameterManager.URL_SYSINFO);
	}

	[Export("onComboLanguageChanged:")]
	private void onComboLanguageChanged(NSObject sender)
	{
		// The combo's selected value is cast to NSString and then to string, and the language is
		// looked up by that display name. SetupLanguage then retitles the controls and rebuilds
		// the combo in the new language.
		LanlalixLanguageManager.SetActiveLanguage(LanlalixLanguageManager.GetLangObjByLang((string)(NSString)comboLanguage.SelectedValue));
		SetupLanguage();
	}


	[Outlet] private NSButton buttonClearAuthData { get; set; }
	[Outlet] private NSButton buttonSystemInfo { get; set; }
	[Outlet] private NSComboBox comboLanguage { get; set; }
	[Outlet] private NSBox groupBoxConfig { get; set; }
	[Outlet] private NSBox groupBoxStatus { get; set; }
	[Outlet] private NSBox groupBoxVersion { get; set; }
	[Outlet] private NSImageView imageStatus { get; set; }
	[Outlet] private NSTextField labelLanguage { get; set; }
	[Outlet] private NSTextField labelLanlalixVersion { get; set; }
	[Outlet] private NSTextField labelStatus { get; set; }

	/// <summary>
	/// Disposes each outlet that is still set and nulls it, so a repeated call skips outlets
	/// already released.
	/// </summary>
	private void ReleaseDesignerOutlets()
	{
		if (buttonClearAuthData != null)
		{
			buttonClearAuthData.Dispose();
			buttonClearAuthData = null;
		}
		if (buttonSystemInfo != null)
		{
			buttonSystemInfo.Dispose();
			buttonSystemInfo = null;
		}
		if (comboLanguage != null)
		{
			comboLanguage.Dispose();
			comboLanguage = null;
		}
		if (groupBoxConfig != null)
		{
			groupBoxConfig.Dispose();
			groupBoxConfig = null;
		}
		if (groupBoxStatus != null)
		{
			groupBoxStatus.Dispose();
			groupBoxStatus = null;
		}
		if (groupBoxVersion != null)
		{
			groupBoxVersion.Dispose();
			groupBoxVersion = null;
		}
		if (imageStatus != null)
		{
			imageStatus.Dispose();
			imageStatus = null;
		}
		if (labelLanguage != null)
		{
			labelLanguage.Dispose();
			labelLanguage = null;
		}
		if (labelLanlalixVersion != null)
		{
			labelLanlalixVersion.Dispose();
			labelLanlalixVersion = null;
		}
		if (labelStatus != null)
		{
			labelStatus.Dispose();
			labelStatus = null;
		}
	}
}
