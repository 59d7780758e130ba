// Initializes AppKit and then runs the application's main loop with the command-line arguments;
// this call blocks until the app exits.
AppKit.NSApplication.Init ();
AppKit.NSApplication.Main (args);
