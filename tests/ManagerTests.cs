/*
 * Exercises the manager through its public calls on a real X desktop. Each test starts with the
 * default layout file deleted, 40 scene materials (Material0 to Material39), a shown host form
 * holding a "Viewport" panel, and the dialog opened last. Dispose resets the manager and deletes
 * the files. Mouse buttons and keys are faked through the XTest extension, and Pump runs the
 * WinForms message loop for a set time so the events are handled before asserting. Tests run one
 * at a time because they share the manager, the layout file and the real cursor.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ManagedServices;
using MaterialExplorerView;
using MaxCustomControls.MaterialExplorerControls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true, MaxParallelThreads = 1)]

public unsafe class ManagerTests : IDisposable
{
	private readonly MaterialExplorerManager mManager = MaterialExplorerManager.GetManager();
	private readonly string mDefaultLayout = Path.Combine(MaxSDK.CoreInterface.Instance.PlugCfgDir, "MaterialExplorerDefaultLayout.cfg");
	/// <summary>
	/// GetTempFileName creates an empty file that the save and load tests reuse.
	/// </summary>
	private readonly string mFile = Path.GetTempFileName();
	private readonly Form mHost = new Form { StartPosition = FormStartPosition.Manual, Location = new Point(500, 40), Size = new Size(600, 500) };
	/// <summary>
	/// One display connection serves all tests; XOpenDisplay with a null name uses the DISPLAY
	/// environment variable.
	/// </summary>
	private static readonly IntPtr sDisplay = XOpenDisplay(IntPtr.Zero);

	public ManagerTests()
	{
		// With no saved default, a fresh dialog gets the built-in layout.
		File.Delete(mDefaultLayout);
		AppSDK.SceneMaterials.Clear();
		AppSDK.SceneMaterials.AddRange(Enumerable.Range(0, 40).Select(i => "Material" + i));
		mHost.Controls.Add(new Panel { Name = "Viewport", Dock = DockStyle.Fill });
		mHost.Show();
		// Opened last, the dialog has the keyboard (for Esc)
		mManager.OpenMaterialExplorer();
	}

	public void Dispose()
	{
		// The reset makes the next test's open build a new dialog with no kept layout.
		mManager.ResetMaterialExplorer();
		File.Delete(mDefaultLayout);
		File.Delete(mFile);
		mHost.Dispose();
	}

	/// <summary>
	/// The dialog is looked up by handle on each use, so it follows the dialog across close, reset
	/// and reopen.
	/// </summary>
	private MaterialExplorerDialog Dialog => (MaterialExplorerDialog)Control.FromHandle((IntPtr)mManager.GetMaterialExplorerHWND());

	[Fact]
	public void OpenInViewportThatAClickMakesActive()
	{
		Control viewport = mHost.Controls[0];
		Assert.True(mManager.OpenMaterialExplorerInViewport((HWND__*)viewport.Handle, 10, 20, 300, 200));
		Assert.True(mManager.IsMaterialExplorerInViewport() && mManager.IsMaterialExplorerOpen() && Dialog.Parent == viewport);
		Assert.Equal(new Rectangle(10, 20, 200, 300), Dialog.Bounds);
		// The click lands inside the non-top-level dialog, and the test expects that click to make
		// its parent viewport the active one.
		MoveTo(Dialog.PointToScreen(new Point(50, 50)));
		Press(true);
		Press(false);
		Assert.Same(viewport, AppSDK.ActiveViewport);
	}

	[Fact]
	public void CloseKeepsTheLayoutAndResetForgetsItForTheSavedDefault()
	{
		Dialog.Width = 410;
		mManager.CloseMaterialExplorer();
		Assert.False(mManager.IsMaterialExplorerOpen());
		mManager.OpenMaterialExplorer();
		// Closing keeps the width, reset drops it, and the menu click saves 430 as the default
		// that the last reopen uses.
		Assert.Equal(410, Dialog.Width);
		mManager.ResetMaterialExplorer();
		mManager.OpenMaterialExplorer();
		Assert.Equal(new DefaultMaterialExplorerCustomizationState().Width, Dialog.Width);
		Dialog.Width = 430;
		((ToolStripMenuItem)Dialog.Controls.OfType<MenuStrip>().Single().Items[0]).DropDownItems[0].PerformClick();
		mManager.ResetMaterialExplorer();
		mManager.OpenMaterialExplorer();
		Assert.Equal(430, Dialog.Width);
	}

	[Fact]
	public void SaveAndLoadTheLayout()
	{
		Dialog.Width = 420;
		Assert.True(Layout(mFile, true));
		Dialog.Width = 300;
		Assert.True(Layout(mFile, false));
		Assert.Equal(420, Dialog.Width);
		mManager.ResetMaterialExplorer();
		// A layout loaded while the dialog is closed is used when the dialog next opens.
		Assert.True(Layout(mFile, false));
		mManager.OpenMaterialExplorer();
		Assert.Equal(420, Dialog.Width);
		File.WriteAllText(mFile, "Width=wide");
		// Every call must return false: an empty path on save and on load, a missing file, and a
		// file whose Width value is not a number.
		Assert.False(Layout("", true) || Layout("", false) || Layout(mFile + ".missing", false) || Layout(mFile, false));
	}

	[Fact]
	public void OpenShowsTheHiddenDialogAgainAndOnlyThenRefreshShowsNewSceneMaterials()
	{
		MaterialExplorerDialog dialog = Dialog;
		Assert.True(mManager.IsMaterialExplorerVisible() && !mManager.IsMaterialExplorerInViewport());
		TreeView tree = (TreeView)dialog.ExplorerControl.Controls[0];
		AppSDK.SceneMaterials.Add("Chrome");
		dialog.Hide();
		// While the dialog is hidden, the manager reports it closed and the refresh does not add
		// the new material; reopening shows the same dialog.
		mManager.RefreshUI();
		Assert.False(mManager.IsMaterialExplorerOpen() || tree.Nodes.Count > 40);
		Assert.True(mManager.OpenMaterialExplorer() && dialog.Visible && dialog == Dialog);
		mManager.RefreshUI();
		Assert.Equal("Chrome", tree.Nodes[40].Text);
	}

	[Fact]
	public void DragOutOfEitherExplorerDropsOnTheHostUnlessEscCancels()
	{
		string drops = "";
		Action<IntPtr, string> onDrop = (hWnd, material) => drops += Control.FromHandle(hWnd).Name + " " + material + ";";
		AppSDK.MaterialDropped += onDrop;
		// With the dialog at its built-in x 40 to 360, the point (800, 240) lies in the host's
		// viewport panel and outside the dialog.
		Point viewport = mHost.Location + new Size(300, 200);
		Drag(Dialog.ExplorerControl, viewport, false);
		Drag(Dialog.SelectedMaterialExplorerControl, viewport, false);
		Drag(Dialog.ExplorerControl, viewport, true);
		AppSDK.MaterialDropped -= onDrop;
		// Each drag starts at (20, 8), the first row, so both completed drags carry Material0; the
		// Esc drag drops nothing.
		Assert.Equal("Viewport Material0;Viewport Material0;", drops);
	}

	[Fact]
	public void DragInTheBottomRowsScrollsUntilTheButtonIsUp()
	{
		TreeView tree = (TreeView)Dialog.ExplorerControl.Controls[0];
		// The drag is held 5 px above the tree's bottom for 1000 ms so the timer can scroll; the
		// unchanged top row after a further 500 ms shows that scrolling stopped once the button
		// was up.
		Drag(tree, tree.PointToScreen(new Point(50, tree.ClientSize.Height - 5)), false, 1000);
		int top = tree.TopNode.Index;
		Pump(500);
		Assert.True(top > 0 && top == tree.TopNode.Index);
	}

	[Fact]
	public void DisposeClosesTheDialog()
	{
		// With nonPublic set to true, the private constructor runs, giving a separate manager
		// whose Dispose leaves the shared one alone.
		MaterialExplorerManager manager = (MaterialExplorerManager)Activator.CreateInstance(typeof(MaterialExplorerManager), true);
		manager.OpenMaterialExplorer();
		Form dialog = Control.FromHandle((IntPtr)manager.GetMaterialExplorerHWND()) as Form;
		manager.Dispose();
		Assert.True(dialog.IsDisposed);
	}

	private bool Layout(string file, bool save)
	{
		MaxSDK.Util.Path path = new MaxSDK.Util.Path(file);
		// The address of the local struct is valid for the duration of the call.
		return save ? mManager.SaveMaterialExplorer(&path) : mManager.LoadMaterialExplorer(&path);
	}

	// Drags the first node with X's test extension (Escape: key code 9), holding it at the end
	private static void Drag(Control explorer, Point to, bool escape, int hold = 0)
	{
		// Point (20, 8) in the explorer's client coordinates falls on the first node row.
		MoveTo(explorer.PointToScreen(new Point(20, 8)));
		Press(true);
		MoveTo(to);
		Pump(hold);
		// The key is pressed and released while the mouse button is still held, before the drop.
		for (int key = 0; escape && key < 2; key++)
			XTestFakeKeyEvent(sDisplay, 9, key == 0, 0);
		Press(false);
	}

	private static void MoveTo(Point point)
	{
		Cursor.Position = point;
		Pump(200);
	}

	private static void Press(bool down)
	{
		// Button 1 is the left button. XFlush sends the queued event at once, and the pause lets
		// WinForms handle it.
		XTestFakeButtonEvent(sDisplay, 1, down, 0);
		XFlush(sDisplay);
		Pump(200);
	}

	private static void Pump(int milliseconds)
	{
		// DoEvents runs every 10 ms until the time is up, so a hold of 0 returns at once.
		for (DateTime end = DateTime.Now.AddMilliseconds(milliseconds); DateTime.Now < end; Thread.Sleep(10))
			Application.DoEvents();
	}

	[DllImport("libX11.so.6")]
	private static extern IntPtr XOpenDisplay(IntPtr name);
	[DllImport("libX11.so.6")]
	private static extern int XFlush(IntPtr display);
	[DllImport("libXtst.so.6")]
	private static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, ulong delay);
	[DllImport("libXtst.so.6")]
	private static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool press, ulong delay);
}
