// The device stand-in's start: points the app at the track server given by --service-url, then
// plays the phone with the app on it.
namespace DeviceStandIn
{
	public static class Program
	{
		public static int Main(string[] _args)
		{
			int _i = System.Array.IndexOf(_args, "--service-url");
			if (_i >= 0 && _i + 1 < _args.Length)
				MELNOFEN.EVIL.Tools.ServiceUrl = _args[_i + 1];
			return Phone.Run(typeof(MELNOFEN.App).Assembly, _args);
		}
	}
}
