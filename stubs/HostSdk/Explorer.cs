// Stand-in for the host's ExplorerFramework (tree lists raising node drag events) and ExplorerManagement (layout files) assemblies.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ExplorerFramework;

namespace ExplorerFramework
{
	public interface ICustomizationState { }

	public class ExplorerTreeListHitInfo
	{
		public Point ExplorerTreeListPosition;
	}

	public class BeforeDragDropNodeEventArgs : EventArgs
	{
		public Point StartPoint;
		public ExplorerControl SourceExplorer;
	}

	public class QueryContinueDragNodeEventArgs : EventArgs { }

	public class Traversal
	{
		internal Func<IEnumerable<string>> mScene;
		public object CurrentRootNode => mScene().ToArray();
	}

	public class DataFacade
	{
		internal TreeView mTree;
		public Traversal Traversal { get; internal set; }

		// Rebuilds the tree list under the given root, keeping the selected material
		public void HandleNodePropertyChanged(object node, EventArgs e)
		{
			string selected = mTree.SelectedNode?.Text;
			mTree.Nodes.Clear();
			foreach (string material in (IEnumerable<string>)node)
				mTree.Nodes.Add(material);
			mTree.SelectedNode = mTree.Nodes.Cast<TreeNode>().FirstOrDefault(n => n.Text == selected);
		}
	}

	public class ExplorerControl : UserControl
	{
		internal readonly TreeView mTree = new TreeView { Dock = DockStyle.Fill };
		private Point? mDownPoint;
		private bool mDragging;

		public event EventHandler<BeforeDragDropNodeEventArgs> BeforeDragNode;
		public event EventHandler<QueryContinueDragNodeEventArgs> QueryContinueDragNode;
		public event EventHandler DragCancelNode;

		public ExplorerControl(Func<IEnumerable<string>> scene)
		{
			Dock = DockStyle.Fill;
			Controls.Add(mTree);
			DataFacade = new DataFacade { mTree = mTree, Traversal = new Traversal { mScene = scene } };
			Rebuild();
			mTree.MouseDown += (sender, e) => mDownPoint = (mTree.SelectedNode = mTree.GetNodeAt(e.Location)) != null ? MousePosition : (Point?)null;
			mTree.MouseMove += (sender, e) => TrackDrag(e.Button == MouseButtons.Left);
			mTree.MouseUp += (sender, e) => TrackDrag(false);
			mTree.KeyDown += (sender, e) =>
			{
				if (mDragging && e.KeyCode == Keys.Escape)
				{
					mDragging = false;
					mDownPoint = null;
					DragCancelNode?.Invoke(this, EventArgs.Empty);
				}
			};
		}

		public DataFacade DataFacade { get; }
		public Size ExplorerTreeListSize => mTree.ClientSize;
		public string SelectedMaterial => mTree.SelectedNode?.Text;

		public ExplorerTreeListHitInfo CalcExplorerTreeListHitInfo(Point screenPoint) => new ExplorerTreeListHitInfo { ExplorerTreeListPosition = mTree.PointToClient(screenPoint) };

		public void ScrollTreeList(int rows)
		{
			int top = (mTree.TopNode?.Index ?? 0) + rows;
			if (top >= 0 && top < mTree.Nodes.Count)
				mTree.TopNode = mTree.Nodes[top];
		}

		internal void Rebuild() => DataFacade.HandleNodePropertyChanged(DataFacade.Traversal.CurrentRootNode, EventArgs.Empty);

		// A drag starts past the drag size; each move and the release ask to go on
		private void TrackDrag(bool buttonDown)
		{
			if (mDownPoint == null)
				return;
			Size dragSize = SystemInformation.DragSize;
			if (!mDragging && buttonDown && !new Rectangle(mDownPoint.Value - new Size(dragSize.Width / 2, dragSize.Height / 2), dragSize).Contains(MousePosition))
			{
				mDragging = true;
				BeforeDragNode?.Invoke(this, new BeforeDragDropNodeEventArgs { StartPoint = mDownPoint.Value, SourceExplorer = this });
			}
			if (mDragging)
				QueryContinueDragNode?.Invoke(this, new QueryContinueDragNodeEventArgs());
			if (!buttonDown)
			{
				mDragging = false;
				mDownPoint = null;
			}
		}
	}
}

namespace ExplorerManagement
{
	public interface IExplorerIO
	{
		bool ReadCustomizationState(ICustomizationState state);
		bool WriteCustomizationState(ICustomizationState state);
	}

	public class ExplorerFileIO : IExplorerIO
	{
		private readonly string mPath;

		public ExplorerFileIO(string path) { mPath = path; }

		// The state is changed only when the whole file reads
		public bool ReadCustomizationState(ICustomizationState state) => Try(() => File.ReadAllLines(mPath).Select(line => line.Split('='))
			.Select(pair => new { Field = state.GetType().GetField(pair[0]) ?? throw new FormatException(), Value = int.Parse(pair[1]) })
			.ToList().ForEach(value => value.Field.SetValue(state, value.Value)));

		public bool WriteCustomizationState(ICustomizationState state) =>
			Try(() => File.WriteAllLines(mPath, state.GetType().GetFields().Select(field => field.Name + "=" + field.GetValue(state))));

		private static bool Try(Action action)
		{
			try
			{
				action();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
