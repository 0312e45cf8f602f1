// Does the Android host's part for the QuadaRio head: starts the app's process (QuadaRio.Droid.App's
// OnCreate), opens the MainLauncher activity with an Intent, and runs the app's main loop until
// stopped (Ctrl+C). Each screen, alert, toast and notification is printed as one line.
//   example                    the launcher icon
//   example SITE [ADDRESS]     as a tapped notification: extras "site" and "address"
//   example URI                an app link, e.g. x2wireless://password/reset?token=...
using System;
using System.Threading;
using Android.Content;
using Android.Host;

Phone.Boot(typeof(QuadaRio.Droid.MainActivity).Assembly);

Intent intent;
if (args.Length == 1 && args[0].Contains("://"))
{
    intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(args[0])).AddFlags(ActivityFlags.NewTask);
}
else
{
    intent = Phone.LauncherIntent();
    if (args.Length > 0)
        intent.PutExtra("site", int.Parse(args[0]));
    if (args.Length > 1)
        intent.PutExtra("address", args[1]);
}
Phone.Launch(intent);

using var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.Set();
};
while (!stop.Wait(200) && Phone.Crash == null)
{
}
Phone.Stop();
return Phone.Crash == null ? 0 : 1;
