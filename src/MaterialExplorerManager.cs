using System;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExplorerManagement;
using ExplorerFramework;
using MaxCustomControls;
using MaxCustomControls.MaterialExplorerControls;

namespace MaterialExplorerView
{
	internal partial class MaterialExplorerManager : IDisposable
	{
		/// <summary>
		/// Height in pixels of one tree row; the band this deep at the top or bottom of a tree list
		/// triggers auto-scrolling.
		/// </summary>
		private const int TREE_ITEM_HEIGHT = 20;
		/// <summary>
		/// When GetSystemMetrics returns nonzero for this index, the primary and secondary mouse
		/// buttons are swapped.
		/// </summary>
		private const int SM_SWAPBUTTON = 23;
		private const int VK_LBUTTON = 0x01;
		private const int VK_RBUTTON = 0x02;

		private MaterialExplorerDialog mMaterialExplorerDialog;
		private ICustomizationState mMaterialExplorerState;
		private unsafe MaterialExplorerDADMgr* mpMaterialExplorerDADMgr;
		private System.Windows.Forms.Timer mAutoScrollTimer;
		private Point mDragStartPoint;
		private static MaterialExplorerManager sInstance;

		[DllImport("user32.dll")]
		private static extern unsafe HWND__* GetCapture();

		[DllImport("user32.dll")]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool ReleaseCapture();

		[DllImport("user32.dll")]
		private static extern unsafe HWND__* SetCapture(HWND__* hWnd);

		[DllImport("user32.dll")]
		private static extern int GetSystemMetrics(int nIndex);

		[DllImport("user32.dll")]
		private static extern short GetAsyncKeyState(int vKey);

		public static MaterialExplorerManager GetManager() { return sInstance; }

		// Show the Material Explorer
		[return: MarshalAs(UnmanagedType.U1)]
		public bool OpenMaterialExplorer()
		{
			// If there's an existing Material Explorer, show it if it's hidden
			if (IsMaterialExplorerValid())
			{
				if (!mMaterialExplorerDialog.Visible)
				{
					mMaterialExplorerDialog.ShowModeless();
				}

				return true;
			}

			// The old reference may point at a disposed dialog, so it is dropped before a new one
			// is built from the saved state.
			mMaterialExplorerDialog = null;

			mMaterialExplorerDialog = BuildMaterialExplorer(mMaterialExplorerState);
			// The state is captured right away so a later save still has something to write even
			// if the dialog is never closed normally.
			mMaterialExplorerState = mMaterialExplorerDialog.SaveState();

			// Display it as a modeless dialog
			mMaterialExplorerDialog.ShowModeless();

			return true;
		}

		// Close the Material Explorer
		[return: MarshalAs(UnmanagedType.U1)]
		public bool CloseMaterialExplorer()
		{
			if (IsMaterialExplorerValid())
			{
				mMaterialExplorerDialog.Close();
			}

			mMaterialExplorerDialog = null;

			return true;
		}

		// Return true if the Material Explorer is open, either in a viewport or as a modeless dialog
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsMaterialExplorerOpen()
		{
			return IsMaterialExplorerVisible() || IsMaterialExplorerInViewport();
		}

		// Opens the material explorer in the specified viewport
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool OpenMaterialExplorerInViewport(HWND__* hParent, int X, int Y, int H, int W)
		{
			if (!IsMaterialExplorerInViewport())
			{
				// Any floating or stale dialog is closed first, so only one dialog instance exists
				// at a time.
				CloseMaterialExplorer();

				mMaterialExplorerDialog = BuildMaterialExplorer(mMaterialExplorerState);
				SetMaterialExplorerInViewport(mMaterialExplorerDialog, hParent, X, Y, H, W);
				// The state is captured after the dialog has been placed in the viewport.
				mMaterialExplorerState = mMaterialExplorerDialog.SaveState();
			}

			return true;
		}

		// Get the native window handle of the container used by the Material Explorer dialog
		public unsafe HWND__* GetMaterialExplorerHWND()
		{
			if (IsMaterialExplorerValid())
				return (HWND__*)mMaterialExplorerDialog.Handle.ToPointer();

			return null;
		}

		// Returns whether the Material Explorer dialog is visible
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsMaterialExplorerVisible()
		{
			if (IsMaterialExplorerValid())
			{
				if (mMaterialExplorerDialog.Visible)
					return true;
			}

			return false;
		}

		// Returns whether the Material Explorer dialog is visible in an active viewport
		[return: MarshalAs(UnmanagedType.U1)]
		public bool IsMaterialExplorerInViewport()
		{
			if (IsMaterialExplorerValid())
			{
				if (ManagedServices.AppSDK.IsExtendedViewport(mMaterialExplorerDialog.Handle))
					return true;
			}

			return false;
		}

		// Save the active state of Material Explorer
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool SaveMaterialExplorer(MaxSDK.Util.Path* aConfigFilePath)
		{
			// Check for invalid file
			if (IsConfigFileInvalid(aConfigFilePath))
			{
				return false;
			}

			// If we have a valid Material Explorer, get the current state from the control
			if (IsMaterialExplorerValid())
			{
				mMaterialExplorerState = mMaterialExplorerDialog.SaveState();
			}

			// Save the customization state back to the config file
			if (mMaterialExplorerState != null)
			{
				IExplorerIO explorerIO = OpenConfigFile(GetCoreInterface(), aConfigFilePath);
				if (explorerIO == null)
				{
					return false;
				}

				return explorerIO.WriteCustomizationState(mMaterialExplorerState);
			}

			// No state to save
			return true;
		}

		// Load the material explorer customization state
		[return: MarshalAs(UnmanagedType.U1)]
		public unsafe bool LoadMaterialExplorer(MaxSDK.Util.Path* aConfigFilePath)
		{
			// Check for invalid file
			if (IsConfigFileInvalid(aConfigFilePath))
				return false;

			// Get an explorer configuration file
			IExplorerIO explorerIO = OpenConfigFile(GetCoreInterface(), aConfigFilePath);

			// If there's not a configuration file, we're done
			if (explorerIO == null)
				return false;

			// Read the customization state from the configuration file
			MaterialExplorerCustomizationState explorerState = new DefaultMaterialExplorerCustomizationState();
			if (!explorerIO.ReadCustomizationState(explorerState))
			{
				return false;
			}

			// Use the loaded customization state
			mMaterialExplorerState = explorerState;
			if (IsMaterialExplorerValid())
			{
				// Since there's a Material Explorer control, set its customization state
				mMaterialExplorerDialog.LoadState(explorerState);
			}
			else
			{
				// No Material Explorer control, so drop the stale dialog reference
				mMaterialExplorerDialog = null;
			}

			return true;
		}

		// Refresh the Material Explorer UI
		public void RefreshUI()
		{
			if (IsMaterialExplorerVisible())
			{
				// Get the existing explorer
				ExplorerControl explorer = mMaterialExplorerDialog.ExplorerControl;
				Debug.Assert(explorer != null);

				// Get the data facade from the explorer
				DataFacade dataFacade = explorer.DataFacade;

				Debug.Assert(dataFacade != null);

				// Get the traversal from the data facade
				Traversal traversal = dataFacade.Traversal;
				Debug.Assert(traversal != null);

				// Rebuild the tree list
				// Raising a property change on the root node makes the data facade rebuild the
				// whole tree.
				dataFacade.HandleNodePropertyChanged(traversal.CurrentRootNode, EventArgs.Empty);
			}

		}

		internal void ResetMaterialExplorer()
		{
			CloseMaterialExplorer();
			// Clearing the state makes the next open start from the default layout instead of the
			// last one.
			mMaterialExplorerState = null;
		}

		// Handle the dialog closed event
		private unsafe void HandleDialogClosed(object sender, FormClosedEventArgs args)
		{
			mMaterialExplorerDialog = null;

			// End DAD in case this was aborted
			EndDADOperation(mpMaterialExplorerDADMgr, null);

			// GC collect so that the material explorer control's resources are released
			GC.Collect();
		}

		// Handle the dialog closing event
		private void HandleDialogClosing(object sender, FormClosingEventArgs args)
		{
			// Update the settings if the Material Explorer Is valid
			if (IsMaterialExplorerValid())
			{
				// Get the customization state information from the material explorer control
				mMaterialExplorerState = mMaterialExplorerDialog.SaveState();
			}
		}

		// Handle the dialog activation event
		private void HandleDialogActivated(object sender, EventArgs args)
		{
			if (sender != null)
			{
				MaterialExplorerDialog materialExplorerDialog = sender as MaterialExplorerDialog;

				// Only do this if the dialog is in a viewport
				if (materialExplorerDialog != null && !materialExplorerDialog.IsDisposed && ManagedServices.AppSDK.IsExtendedViewport(materialExplorerDialog.Handle))
				{
					ManagedServices.AppSDK.MakeExtendedViewportActive(materialExplorerDialog.Handle);
				}
			}
		}

		// Handle dragging a node in a tree list
		private unsafe void HandleBeforeDragNode(object sender, BeforeDragDropNodeEventArgs args)
		{
			mDragStartPoint = args.StartPoint;
			SetDADSourceExplorer(mpMaterialExplorerDADMgr, args.SourceExplorer);
		}

		// Handle dragging a node in a tree list
		private unsafe void HandleQueryContinueDrag(object sender, QueryContinueDragNodeEventArgs args)
		{
			// If the left mouse button is not down, we're done dragging
			if (Control.MouseButtons != MouseButtons.Left)
			{
				// Get the current mouse capture window
				HWND__* hCapturedWindow = GetCapture();

				// Release the mouse capture
				ReleaseCapture();

				DoDroppingNodes(args);

				// Done auto-scrolling tree lists
				mAutoScrollTimer.Enabled = false;

				// Clearing the source explorer marks the drag as finished for the native drag
				// manager.
				SetDADSourceExplorer(mpMaterialExplorerDADMgr, null);

				// Restore the mouse capture
				SetCapture(hCapturedWindow);
			}
			else
			{
				DoDraggingNodes(args);
			}
		}

		// The user hit ESC, so stop dragging
		private unsafe void HandleDragCancelNode(object sender, EventArgs args)
		{
			// Done auto-scrolling tree lists
			mAutoScrollTimer.Enabled = false;
			SetDADSourceExplorer(mpMaterialExplorerDADMgr, null);
		}

		// Auto-scroll the tree lists while nodes are being dragged
		private void HandleAutoScrollTimerTick(object sender, EventArgs e)
		{
			// Check if we're still dragging the mouse with the left button
			if (((GetSystemMetrics(SM_SWAPBUTTON) == 0)
				? (0 == GetAsyncKeyState(VK_LBUTTON))
				: (0 == GetAsyncKeyState(VK_RBUTTON)))
				|| !IsMaterialExplorerVisible())
			{
				// Stop auto-scrolling
				mAutoScrollTimer.Enabled = false;
				return;
			}

			AutoScrollExplorerControl(mMaterialExplorerDialog.ExplorerControl);
			AutoScrollExplorerControl(mMaterialExplorerDialog.SelectedMaterialExplorerControl);
		}

		/// <summary>
		/// The single instance is created on first use of the type and returned by GetManager.
		/// </summary>
		static MaterialExplorerManager()
		{
			sInstance = new MaterialExplorerManager();
		}

		private void AutoScrollExplorerControl(ExplorerControl explorer)
		{
			// Get the mouse position relative to the explorer control's tree list
			ExplorerTreeListHitInfo hitInfo = explorer.CalcExplorerTreeListHitInfo(Control.MousePosition);
			Size treeListSize = explorer.ExplorerTreeListSize;

			// Only scroll while the mouse is over the tree list
			if (hitInfo.ExplorerTreeListPosition.X >= 0 && hitInfo.ExplorerTreeListPosition.X <= treeListSize.Width)
			{
				if (hitInfo.ExplorerTreeListPosition.Y >= 0 && hitInfo.ExplorerTreeListPosition.Y <= treeListSize.Height)
				{
					// Scroll the tree lists up & down depending on where the mouse is
					if (hitInfo.ExplorerTreeListPosition.Y <= TREE_ITEM_HEIGHT)
					{
						explorer.ScrollTreeList(-1);
					}
					else if (hitInfo.ExplorerTreeListPosition.Y + TREE_ITEM_HEIGHT >= treeListSize.Height)
					{
						explorer.ScrollTreeList(+1);
					}
				}
			}
		}

		private bool IsMaterialExplorerValid()
		{
			// A closed form stays referenced until the closed handler runs, so disposal is checked
			// as well as null.
			return (mMaterialExplorerDialog != null) && !mMaterialExplorerDialog.IsDisposed;
		}

		private void SaveCurrentLayoutAsDefault(object sender, EventArgs args)
		{
			if (IsMaterialExplorerValid())
			{
				mMaterialExplorerState = mMaterialExplorerDialog.SaveState();
			}

			if (mMaterialExplorerState != null)
			{
				// This overload is given no path; its result is used without a null check.
				IExplorerIO explorerIO = OpenConfigFile(GetCoreInterface());
				explorerIO.WriteCustomizationState(mMaterialExplorerState);
			}
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing)
			{
				ReleaseResources();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
