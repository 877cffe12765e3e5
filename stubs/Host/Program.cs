// Stand-in for the host application: a window with a viewport; runs the Material Explorer manager's calls from commands typed one a line.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using ManagedServices;
using MaterialExplorerView;

static unsafe class Program
{
	static void Main()
	{
		Form main = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(400, 20), ClientSize = new Size(800, 600) };
		Panel viewport = new Panel { Name = "Viewport", Dock = DockStyle.Fill };
		main.Controls.Add(viewport);
		AppSDK.ViewportActivated += window => Console.WriteLine("active viewport: " + window.Name);
		AppSDK.MaterialDropped += (hWnd, material) => Console.WriteLine("dropped " + material + " on " + Control.FromHandle(hWnd).Name);
		main.Load += (sender, e) => new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
				main.Invoke((Action)(() => Console.WriteLine(Run(line.Trim().Split(new[] { ' ' }, 2), viewport))));
			main.Invoke((Action)(() => { MaterialExplorerManager.GetManager().Dispose(); Application.Exit(); }));
		}) { IsBackground = true }.Start();
		Application.Run(main);
	}

	static object Run(string[] words, Panel viewport)
	{
		var manager = MaterialExplorerManager.GetManager();
		var path = new MaxSDK.Util.Path(words.Length > 1 ? words[1] : "");
		switch (words[0])
		{
			case "open": return manager.OpenMaterialExplorer();
			case "close": return manager.CloseMaterialExplorer();
			case "viewport": return manager.OpenMaterialExplorerInViewport((HWND__*)viewport.Handle, 20, 20, 400, 300);
			case "state":
				return $"open={manager.IsMaterialExplorerOpen()} visible={manager.IsMaterialExplorerVisible()} in-viewport={manager.IsMaterialExplorerInViewport()} hwnd={(IntPtr)manager.GetMaterialExplorerHWND()}";
			case "save": return manager.SaveMaterialExplorer(&path);
			case "load": return manager.LoadMaterialExplorer(&path);
			case "refresh": manager.RefreshUI(); return "refreshed";
			case "reset": manager.ResetMaterialExplorer(); return "reset";
			case "add": AppSDK.SceneMaterials.Add(path.ToString()); return "added " + path;
			default: return "unknown command: " + words[0];
		}
	}
}
