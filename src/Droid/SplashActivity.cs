/*
 * Opens MainActivity from the launcher icon and finishes in OnCreate; NoHistory keeps it off the
 * back stack.
 */
using Android.App;
using Android.OS;

namespace MELNOFEN.Droid
{
	// The launcher: starts MainActivity and leaves.
	[Activity(Label = "Cycling365", Icon = "@drawable/icon", MainLauncher = true, NoHistory = true)]
	public class SplashActivity : Activity
	{
		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);
			StartActivity(typeof(MainActivity));
			Finish();
		}
	}
}
