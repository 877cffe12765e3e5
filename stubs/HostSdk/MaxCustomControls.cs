// Stand-in for the host's MaxCustomControls assembly: its form base, and the Material Explorer dialog with its layout states.
using System;
using System.Linq;
using System.Windows.Forms;
using ExplorerFramework;
using ManagedServices;

namespace MaxCustomControls
{
	public class MaxForm : Form
	{
		public void ShowModeless() => Show();
	}
}

namespace MaxCustomControls.MaterialExplorerControls
{
	public class MaterialExplorerCustomizationState : ICustomizationState
	{
		public int X, Y, Width, Height, SplitterDistance;
	}

	// The built-in layout
	public class DefaultMaterialExplorerCustomizationState : MaterialExplorerCustomizationState
	{
		public DefaultMaterialExplorerCustomizationState()
		{
			X = Y = 40;
			Width = 320;
			Height = 480;
			SplitterDistance = 260;
		}
	}

	// Scene materials above, the one selected above below
	public class MaterialExplorerDialog : MaxForm
	{
		private readonly SplitContainer mSplitter = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal };

		public event EventHandler SaveLayoutAsDefault;

		public MaterialExplorerDialog()
		{
			StartPosition = FormStartPosition.Manual;
			ExplorerControl = new ExplorerControl(() => AppSDK.SceneMaterials);
			SelectedMaterialExplorerControl = new ExplorerControl(() => new[] { ExplorerControl.SelectedMaterial }.Where(m => m != null));
			ExplorerControl.mTree.AfterSelect += (sender, e) => SelectedMaterialExplorerControl.Rebuild();
			mSplitter.Panel1.Controls.Add(ExplorerControl);
			mSplitter.Panel2.Controls.Add(SelectedMaterialExplorerControl);
			MenuStrip menu = new MenuStrip();
			menu.Items.Add(new ToolStripMenuItem("Layout", null, new ToolStripMenuItem("Save Current Layout as Default", null, (sender, e) => SaveLayoutAsDefault?.Invoke(this, e))));
			Controls.Add(mSplitter);
			Controls.Add(menu);
		}

		public ExplorerControl ExplorerControl { get; }
		public ExplorerControl SelectedMaterialExplorerControl { get; }

		public MaterialExplorerCustomizationState SaveState() =>
			new MaterialExplorerCustomizationState { X = Left, Y = Top, Width = Width, Height = Height, SplitterDistance = mSplitter.SplitterDistance };

		public void LoadState(ICustomizationState state)
		{
			MaterialExplorerCustomizationState layout = (MaterialExplorerCustomizationState)state;
			SetBounds(layout.X, layout.Y, layout.Width, layout.Height);
			mSplitter.SplitterDistance = layout.SplitterDistance;
		}

		// Not top-level inside a viewport, the dialog is activated by a click in it (WM_PARENTNOTIFY of WM_LBUTTONDOWN)
		protected override void WndProc(ref Message m)
		{
			base.WndProc(ref m);
			if (m.Msg == 0x210 && (m.WParam.ToInt32() & 0xffff) == 0x201 && !TopLevel)
				OnActivated(EventArgs.Empty);
		}
	}
}
