// Stand-in for the host application's SDK: its native window and path types, its core interface and its managed services.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public struct HWND__ { }

namespace MaxSDK.Util
{
	// The path string in native memory
	public struct Path
	{
		private readonly IntPtr mPath;

		public Path(string path) { mPath = Marshal.StringToHGlobalUni(path); }

		public override string ToString() => Marshal.PtrToStringUni(mPath);
	}
}

namespace MaxSDK
{
	public class CoreInterface
	{
		public static readonly CoreInterface Instance = new CoreInterface();

		// The folder that keeps the plug-ins' configuration files
		public readonly string PlugCfgDir = Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "/HostSdk").FullName;
	}
}

namespace ManagedServices
{
	public static class AppSDK
	{
		public static readonly List<string> SceneMaterials = new List<string>();
		public static Control ActiveViewport { get; private set; }
		public static event Action<Control> ViewportActivated;
		public static event Action<IntPtr, string> MaterialDropped;

		// An extended viewport is a form placed inside another window
		public static bool IsExtendedViewport(IntPtr hWnd) => Control.FromHandle(hWnd) is Form form && form.Parent != null;

		public static void MakeExtendedViewportActive(IntPtr hWnd)
		{
			ActiveViewport = Control.FromHandle(hWnd).Parent;
			ViewportActivated?.Invoke(ActiveViewport);
		}

		// The host's drop target for its windows
		public static void DropMaterial(IntPtr hWnd, string material) => MaterialDropped?.Invoke(hWnd, material);
	}
}
