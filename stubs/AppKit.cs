// Stand-in for the macOS UI host (AppKit, Foundation, ObjCRuntime), which can't be had off macOS.
// It holds only what Program.cs, ViewController.cs and LanlalixUiMacOs.cs use. NSApplication.Main
// does the storyboard's part (creates the "ViewController", connects its outlets, calls ViewDidLoad
// and ViewWillAppear) and then runs the main loop in the terminal: each control prints its changes
// on standard output, named by its outlet, and the lines a person types are the clicks:
//   onButtonClearAuthDataClicked:      an [Export] selector calls that action
//   select comboLanguage English       selects a combo item
//   1000, 1001, ...                    answers the alert that waits for a button
// The loop ends, and with it the program, when standard input ends.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Foundation;
using ObjCRuntime;

namespace ObjCRuntime
{
    /// <summary>
    /// This stub's NativeHandle is empty; the real one wraps a pointer to the native Objective-C
    /// object.
    /// </summary>
    public struct NativeHandle
    {
    }
}

namespace Foundation
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public string Name { get; }

        public RegisterAttribute(string name)
        {
            Name = name;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ExportAttribute : Attribute
    {
        public string Selector { get; }

        public ExportAttribute(string selector)
        {
            Selector = selector;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute
    {
    }

    public class NSObject : IDisposable
    {
        /// <summary>
        /// The outlet this control is connected to; its printed changes carry this name.
        /// </summary>
        public string OutletName { get; set; }

        public NSObject()
        {
        }

        /// <summary>
        /// The handle is ignored in this stub. In .NET for macOS, this constructor binds the
        /// managed object to an existing native one.
        /// </summary>
        public NSObject(NativeHandle handle)
        {
        }

        /// <summary>
        /// Runs the action on the main loop; a call from another thread waits until it has run.
        /// </summary>
        public void InvokeOnMainThread(Action action)
        {
            AppKit.NSApplication.RunOnMainThread(action);
        }

        /// <summary>
        /// This Dispose has an empty body, whereas the real one releases the managed object's
        /// reference to its native object.
        /// </summary>
        public void Dispose()
        {
        }

        protected void Print(string change)
        {
            Console.WriteLine($"{OutletName}: {change}");
        }
    }

    public class NSString : NSObject
    {
        private string _value;

        public NSString(string value)
        {
            _value = value;
        }

        public static implicit operator string(NSString nsString)
        {
            return nsString?._value;
        }

        public override string ToString()
        {
            return _value;
        }
    }

    public class NSDictionary : NSObject
    {
        /// <summary>
        /// The stand-in has no Info.plist, so every key is missing.
        /// </summary>
        public NSObject this[string key]
        {
            get { return null; }
        }
    }

    public class NSBundle : NSObject
    {
        public static NSBundle MainBundle { get; } = new NSBundle();

        public NSDictionary InfoDictionary { get; } = new NSDictionary();
    }
}

namespace AppKit
{
    public enum NSAlertStyle
    {
        Warning,
        Informational,
        Critical
    }

    public class NSApplication : NSObject
    {
        private static Thread __mainThread;
        private static BlockingCollection<Action> __mainQueue = new BlockingCollection<Action>();
        private static List<Action<nint>> __waitingAlerts = new List<Action<nint>>();

        public static NSApplication SharedApplication { get; } = new NSApplication();

        public static bool CheckForEventAndDelegateMismatches { get; set; }

        /// <summary>
        /// Init does nothing in this stub; the real NSApplication.Init sets up the Cocoa runtime
        /// and must run before other AppKit calls.
        /// </summary>
        public static void Init()
        {
        }

        public static void Main(string[] args)
        {
            __mainThread = Thread.CurrentThread;

            Type controllerType = typeof(NSApplication).Assembly.GetTypes().First(t => t.GetCustomAttribute<RegisterAttribute>()?.Name == "ViewController");
            NSViewController controller = (NSViewController)Activator.CreateInstance(controllerType, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new object[] { new NativeHandle() }, null);
            foreach (PropertyInfo outlet in controllerType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(p => p.IsDefined(typeof(OutletAttribute))))
            {
                NSObject control = (NSObject)Activator.CreateInstance(outlet.PropertyType);
                control.OutletName = outlet.Name;
                outlet.SetValue(controller, control);
            }
            controller.ViewDidLoad();
            controller.ViewWillAppear();

            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    string typed = line.Trim();
                    __mainQueue.Add(() => Perform(controller, typed));
                }
                __mainQueue.Add(() => controller.View.Window.Close());
                __mainQueue.CompleteAdding();
            }) { IsBackground = true }.Start();

            foreach (Action action in __mainQueue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"exception: {(ex as TargetInvocationException)?.InnerException?.Message ?? ex.Message}");
                }
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// This call has no effect in this stub, while AppKit brings the application to the front
        /// and makes it active.
        /// </summary>
        public void ActivateIgnoringOtherApps(bool flag)
        {
        }

        internal static void RunOnMainThread(Action action)
        {
            if (__mainThread == null || Thread.CurrentThread == __mainThread)
            {
                action();
                return;
            }
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                __mainQueue.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                done.Wait();
            }
        }

        internal static void WaitForAnswer(Action<nint> onAnswer)
        {
            __waitingAlerts.Add(onAnswer);
        }

        /// <summary>
        /// Runs on the main loop: a typed line answers the oldest waiting alert, selects a combo
        /// item or calls the controller's action of that selector.
        /// </summary>
        private static void Perform(NSViewController controller, string typed)
        {
            string[] words = typed.Split(' ', 3);
            long answer;
            if (__waitingAlerts.Count > 0 && long.TryParse(typed, out answer))
            {
                Action<nint> onAnswer = __waitingAlerts[0];
                __waitingAlerts.RemoveAt(0);
                onAnswer((nint)answer);
            }
            else if (words.Length == 3 && words[0] == "select")
            {
                PropertyInfo outlet = controller.GetType().GetProperty(words[1], BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                ((NSComboBox)outlet.GetValue(controller)).SelectItem(words[2]);
            }
            else
            {
                MethodInfo action = controller.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == typed);
                if (action == null)
                {
                    Console.WriteLine($"unknown input: {typed}");
                    return;
                }
                action.Invoke(controller, new object[] { null });
            }
        }
    }

    public class NSViewController : NSObject
    {
        public NSViewController(NativeHandle handle) : base(handle)
        {
            View = new NSView() { Window = new NSWindow() { OutletName = "window" } };
        }

        public NSView View { get; }

        public virtual NSObject RepresentedObject { get; set; }

        public virtual void ViewDidLoad()
        {
        }

        public virtual void ViewWillAppear()
        {
        }

        public virtual void ViewDidDisappear()
        {
        }
    }

    public class NSView : NSObject
    {
        public NSWindow Window { get; set; }
    }

    public class NSWindow : NSObject
    {
        private string _title;

        public event EventHandler WillClose;

        public string Title
        {
            get { return _title; }
            set { _title = value; Print($"title {value}"); }
        }

        /// <summary>
        /// This stub only prints, whereas the real call minimizes the window to the Dock.
        /// </summary>
        public void PerformMiniaturize(NSObject sender)
        {
            Print("miniaturized");
        }

        internal void Close()
        {
            Print("closed");
            WillClose?.Invoke(this, EventArgs.Empty);
        }
    }

    public class NSTextField : NSObject
    {
        private string _stringValue;

        public string StringValue
        {
            get { return _stringValue; }
            set { _stringValue = value; Print(value); }
        }
    }

    public class NSBox : NSObject
    {
        public void SetTitleWithMnemonic(string title)
        {
            Print($"title {title}");
        }
    }

    public class NSButton : NSObject
    {
        public void SetTitleWithMnemonic(string title)
        {
            Print($"title {title}");
        }
    }

    public class NSComboBox : NSObject
    {
        private List<NSObject> _items = new List<NSObject>();
        private int _selectedIndex = -1;

        public NSObject SelectedValue
        {
            get { return _selectedIndex >= 0 && _selectedIndex < _items.Count ? _items[_selectedIndex] : null; }
        }

        public void RemoveAll()
        {
            _items.Clear();
            _selectedIndex = -1;
        }

        public void Add(NSObject item)
        {
            _items.Add(item);
            Print($"item {item}");
        }

        public void SelectItem(nint index)
        {
            _selectedIndex = (int)index;
            Print($"selected {_items[_selectedIndex]}");
        }

        internal void SelectItem(string text)
        {
            SelectItem(_items.FindIndex(item => item.ToString() == text));
        }
    }

    public class NSImage : NSObject
    {
        public string Name { get; private set; }

        /// <summary>
        /// Finds Contents/Resources/&lt;name&gt;.png of the application; null without it.
        /// </summary>
        public static NSImage ImageNamed(string name)
        {
            // Only a .png under the working directory counts in this stub. The real ImageNamed
            // searches the application bundle and the named system images.
            string path = Path.Combine(Directory.GetCurrentDirectory(), "Contents", "Resources", name + ".png");
            return File.Exists(path) ? new NSImage() { Name = name } : null;
        }
    }

    public class NSImageView : NSObject
    {
        private NSImage _image;

        public NSImage Image
        {
            get { return _image; }
            set { _image = value; Print($"image {value?.Name ?? "none"}"); }
        }
    }

    public class NSAlert : NSObject
    {
        private List<string> _buttons = new List<string>();

        public NSAlertStyle AlertStyle { get; set; }
        public string MessageText { get; set; }
        public string InformativeText { get; set; }

        public void AddButton(string title)
        {
            _buttons.Add(title);
        }

        /// <summary>
        /// The alerts run this way have only the default OK button, which answers at once.
        /// </summary>
        public nint RunModal()
        {
            // The real RunModal blocks until a button is clicked and returns 1000 plus that
            // button's index. This one returns 1000 at once, even when buttons were added.
            Show();
            return 1000;
        }

        /// <summary>
        /// The typed number of a button answers the alert; onEnded then runs on the main loop.
        /// </summary>
        public void BeginSheetForResponse(NSWindow window, Action<nint> onEnded)
        {
            Show();
            NSApplication.WaitForAnswer(onEnded);
        }

        private void Show()
        {
            List<string> buttons = _buttons.Count > 0 ? _buttons : new List<string>() { "OK" };
            Console.WriteLine($"alert ({AlertStyle}): {MessageText}");
            Console.WriteLine($"  {InformativeText?.Replace("\n", "\n  ")}");
            Console.WriteLine("  " + string.Join("  ", buttons.Select((title, i) => $"[{1000 + i}] {title}")));
        }
    }
}
