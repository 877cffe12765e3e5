/*
 * Builds the Material Explorer dialog, places it in a viewport, and carries a node drag out of the
 * dialog onto a host window. The constructor sets up a 100 ms auto-scroll timer and a block of
 * unmanaged memory for the drag manager, which records the source explorer's window handle.
 * ReleaseResources releases both, so nothing may use that pointer afterwards. During a drag,
 * DoDraggingNodes turns on auto-scrolling once the mouse leaves the start area. DoDroppingNodes
 * finds the window under the mouse and passes it to EndDADOperation, which drops the source's
 * selected material there and clears the source.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExplorerFramework;
using ExplorerManagement;
using MaxCustomControls.MaterialExplorerControls;
using MaxSDK;

namespace MaterialExplorerView
{
	// The drag-and-drop manager: the window handle of the drag's source explorer
	internal struct MaterialExplorerDADMgr
	{
		/// <summary>
		/// IntPtr.Zero means no drag is recorded; EndDADOperation drops nothing while the field is
		/// zero, and it resets the field to zero every time it runs.
		/// </summary>
		public IntPtr mSourceExplorer;
	}

	internal partial class MaterialExplorerManager
	{
		private unsafe MaterialExplorerManager()
		{
			// While enabled, the timer ticks every 100 ms; only DoDraggingNodes turns it on.
			mAutoScrollTimer = new System.Windows.Forms.Timer { Interval = 100 };
			mAutoScrollTimer.Tick += HandleAutoScrollTimerTick;
			// AllocHGlobal does not zero the memory, so the next line writes a default struct
			// (mSourceExplorer = IntPtr.Zero) before anything reads it.
			mpMaterialExplorerDADMgr = (MaterialExplorerDADMgr*)Marshal.AllocHGlobal(sizeof(MaterialExplorerDADMgr));
			*mpMaterialExplorerDADMgr = new MaterialExplorerDADMgr();
		}

		private MaterialExplorerDialog BuildMaterialExplorer(ICustomizationState state)
		{
			MaterialExplorerDialog dialog = new MaterialExplorerDialog();
			if (state == null)
			{
				// No kept layout: the saved default layout if there is one, else the built-in one
				state = new DefaultMaterialExplorerCustomizationState();
				// The read result is ignored: state starts with the built-in values, and whatever
				// the file read sets overrides them.
				OpenConfigFile(GetCoreInterface()).ReadCustomizationState(state);
			}
			dialog.LoadState(state);

			dialog.FormClosing += HandleDialogClosing;
			dialog.FormClosed += HandleDialogClosed;
			dialog.Activated += HandleDialogActivated;
			dialog.SaveLayoutAsDefault += SaveCurrentLayoutAsDefault;
			// Both explorers share one set of handlers, so a drag from either one goes through the
			// same drag manager.
			foreach (ExplorerControl explorer in new[] { dialog.ExplorerControl, dialog.SelectedMaterialExplorerControl })
			{
				explorer.BeforeDragNode += HandleBeforeDragNode;
				explorer.QueryContinueDragNode += HandleQueryContinueDrag;
				explorer.DragCancelNode += HandleDragCancelNode;
			}
			return dialog;
		}

		/// <summary>
		/// The arguments arrive as H, W but SetBounds takes width before height: (10, 20, 300, 200)
		/// gives bounds X 10, Y 20, width 200, height 300.
		/// </summary>
		private unsafe void SetMaterialExplorerInViewport(MaterialExplorerDialog dialog, HWND__* hParent, int X, int Y, int H, int W)
		{
			// A form must stop being top-level before it can take a Parent; WinForms refuses to
			// add a top-level control as a child.
			dialog.TopLevel = false;
			dialog.FormBorderStyle = FormBorderStyle.None;
			dialog.Parent = Control.FromHandle((IntPtr)hParent);
			dialog.SetBounds(X, Y, W, H);
			dialog.Show();
		}

		/// <summary>
		/// A path counts as invalid when the pointer is null or its string is empty.
		/// </summary>
		private static unsafe bool IsConfigFileInvalid(MaxSDK.Util.Path* aConfigFilePath) { return aConfigFilePath == null || aConfigFilePath->ToString().Length == 0; }

		/// <summary>
		/// The path pointer is dereferenced, so it must not be null.
		/// </summary>
		private static unsafe IExplorerIO OpenConfigFile(CoreInterface core, MaxSDK.Util.Path* aConfigFilePath) { return new ExplorerFileIO(aConfigFilePath->ToString()); }

		// The default layout file, in the plug-in configuration folder
		private static IExplorerIO OpenConfigFile(CoreInterface core) { return new ExplorerFileIO(Path.Combine(core.PlugCfgDir, "MaterialExplorerDefaultLayout.cfg")); }

		private static CoreInterface GetCoreInterface() { return CoreInterface.Instance; }

		private static unsafe void SetDADSourceExplorer(MaterialExplorerDADMgr* pDADMgr, ExplorerControl explorer)
		{
			// A null explorer stores IntPtr.Zero, which marks that no drag is in progress.
			pDADMgr->mSourceExplorer = explorer == null ? IntPtr.Zero : explorer.Handle;
		}

		// Ends the drag: drops its material on hTarget, or nothing when null (aborted)
		private static unsafe void EndDADOperation(MaterialExplorerDADMgr* pDADMgr, HWND__* hTarget)
		{
			// A drop needs both a target and a recorded source, and the cast below assumes that
			// handle still belongs to an ExplorerControl.
			if (hTarget != null && pDADMgr->mSourceExplorer != IntPtr.Zero)
			{
				ExplorerControl source = (ExplorerControl)Control.FromHandle(pDADMgr->mSourceExplorer);
				ManagedServices.AppSDK.DropMaterial((IntPtr)hTarget, source.SelectedMaterial);
			}
			// The source is cleared even when nothing was dropped, so a later call drops nothing
			// until a new source is set.
			SetDADSourceExplorer(pDADMgr, null);
		}

		// Auto-scrolling starts once the mouse has left the drag start point by the drag size
		private void DoDraggingNodes(QueryContinueDragNodeEventArgs args)
		{
			Size dragSize = SystemInformation.DragSize;
			// The rectangle is centred on the start point. With a drag size of 4×4 and a start at
			// (100,100), it covers x 98–101, so a mouse at (102,100) enables the timer. Nothing
			// here turns the timer off.
			if (!new Rectangle(mDragStartPoint - new Size(dragSize.Width / 2, dragSize.Height / 2), dragSize).Contains(Control.MousePosition))
				mAutoScrollTimer.Enabled = true;
		}

		// Drops on the deepest window under the mouse, when that is outside the dialog
		private unsafe void DoDroppingNodes(QueryContinueDragNodeEventArgs args)
		{
			Point mousePos = Control.MousePosition;
			// Inside the dialog's own client area there is no drop, and the drag goes on.
			if (mMaterialExplorerDialog.RectangleToScreen(mMaterialExplorerDialog.ClientRectangle).Contains(mousePos))
				return;

			// The first visible top-level form containing the mouse wins, in OpenForms order
			// rather than stacking order.
			foreach (Form form in Application.OpenForms)
			{
				if (form != mMaterialExplorerDialog && form.Visible && form.TopLevel && form.Bounds.Contains(mousePos))
				{
					Control target = form;
					// This walks down through GetChildAtPoint until no child is found. For
					// example, host form → "Viewport" panel → null leaves the panel as the target.
					for (Control child = form; child != null; child = target.GetChildAtPoint(target.PointToClient(mousePos)))
						target = child;
					EndDADOperation(mpMaterialExplorerDADMgr, (HWND__*)target.Handle);
					// The method returns after the first drop, so only one window ever receives
					// the material.
					return;
				}
			}
		}

		private unsafe void ReleaseResources()
		{
			mAutoScrollTimer.Dispose();
			CloseMaterialExplorer();
			// The timer and dialog are released first; the pointer is then set to null so it no
			// longer points at freed memory.
			Marshal.FreeHGlobal((IntPtr)mpMaterialExplorerDADMgr);
			mpMaterialExplorerDADMgr = null;
		}
	}
}
