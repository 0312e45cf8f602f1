using System;
using Android.App;
using Android.Runtime;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Crashes;


namespace QuadaRio.Droid
{
	#if !DEBUG
		[Application(Debuggable=false)]
	#endif
	class App : Application
	{
		protected App(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
		{
		}

		public override void OnCreate()
		{
			AppCenter.Start("<app-center-secret>", typeof(Crashes));

			base.OnCreate();
		}
	}
}
