/*
 * Shows a dialog listing every project and item of the open solution as a tree, lets the user find
 * entries by part of their name and opens the chosen file. The constructor walks the solution's
 * projects and, through AnalizeProjectItems, their items recursively, keeping each automation
 * object in its node's Tag. Return in the text box runs performSearch, which refills matchedNodes
 * and selects the first hit; Up and Down then cycle through that list using
 * focusedSearchNodeIndex, wrapping at both ends. Ctrl+Return in the box or Return in the tree
 * opens the selection only if it is a physical file, setting DialogResult to OK, while Escape sets
 * Cancel.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using EnvDTE;
using EnvDTE80;
using Extensibility;
using Microsoft.VisualStudio.CommandBars;

namespace Lorverex.VsAddins.QuickOpen
{
	public class QuickOpen : Form
	{
		#region Global variables
		/// <summary>
		/// Hits of the latest search in depth-first tree order; the arrow keys index into this
		/// list, and only performSearch refills it.
		/// </summary>
		private List<TreeNode> matchedNodes = new List<TreeNode>();
		/// <summary>
		/// Stays -1 until a search finds something. Example: with 3 hits, Down at index 2 wraps to
		/// 0 and Up at index 0 wraps to 2.
		/// </summary>
		private int focusedSearchNodeIndex = -1;
		private DTE2 applicationObject;
		#endregion

		#region Control declaration
		private TextBox fileName;
		private TreeView fileTree;
		private ImageList imageList;
		private System.ComponentModel.IContainer components;
		#endregion

		#region Construct & dispose
		public QuickOpen(DTE2 applicationObject)
		{
			this.InitializeComponent();

			#region Manage application object
			this.applicationObject = applicationObject;
			#endregion

			#region Analize building blocks
			foreach (Project project in applicationObject.Solution.Projects)
			{
				TreeNode projectNode = new TreeNode(project.Name);
				projectNode.Tag = project;
				// Solution folders get image 0 (Folder), every other project gets image 1
				// (VSProject).
				projectNode.ImageIndex = projectNode.SelectedImageIndex = (project.Kind == ProjectKinds.vsProjectKindSolutionFolder) ? 0 : 1;
				this.fileTree.Nodes.Add(projectNode);

				AnalizeProjectItems(projectNode, project.ProjectItems);
			}

			this.fileTree.ExpandAll();
			#endregion
		}

		protected override void Dispose(bool disposing)
		{
			if(disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}
		#endregion

		#region Form events
		private void fileName_KeyDown(object sender, KeyEventArgs e)
		{
			// Only unmodified keys drive search and navigation; Ctrl+Return is the one modified
			// combination handled.
			if (!e.Control && !e.Alt && !e.Shift)
				switch (e.KeyCode)
				{
                    case Keys.Right:
                        break;

					case Keys.Escape:
						this.DialogResult = DialogResult.Cancel;
						break;

					case Keys.Return:
						this.performSearch();
						break;

					case Keys.Down:
						// With no hits yet, Down runs the search instead of moving, so it doubles
						// as Return.
						if (this.matchedNodes.Count != 0)
						{
							if (focusedSearchNodeIndex < (matchedNodes.Count - 1))
								this.fileTree.SelectedNode = matchedNodes[++focusedSearchNodeIndex];
							else
							{
								focusedSearchNodeIndex = 0;
								this.fileTree.SelectedNode = matchedNodes[focusedSearchNodeIndex];
							}

							e.Handled = true;
						}
						else if (this.matchedNodes.Count == 0)
						{
							this.performSearch();
						}
						break;

					case Keys.Up:
						if (this.matchedNodes.Count != 0)
						{
							if (focusedSearchNodeIndex > 0)
								this.fileTree.SelectedNode = matchedNodes[--focusedSearchNodeIndex];
							else
							{
								focusedSearchNodeIndex = matchedNodes.Count - 1;
								this.fileTree.SelectedNode = matchedNodes[focusedSearchNodeIndex];
							}

							e.Handled = true;
						}
						break;
				}
			else if(e.Control && e.KeyCode == Keys.Return)
			{
				this.OpenSelectedFile();
			}
		}

		private void fileTree_KeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode == Keys.Escape)
			{
				this.DialogResult = DialogResult.Cancel;
				return;
			}
				
			if (e.KeyCode == Keys.Return)
				this.OpenSelectedFile();
		}
		#endregion

		#region Private methods
		/// <summary>
		/// Each item becomes a child node and its own items are added below it; a nested project is
		/// followed through SubProject rather than the item's ProjectItems.
		/// </summary>
		private void AnalizeProjectItems(TreeNode parentNode, ProjectItems projectItems)
		{
			if (projectItems != null)
			{
				foreach (ProjectItem item in projectItems)
				{
					TreeNode treeNode = new TreeNode(item.Name);
					treeNode.Tag = item;
					treeNode.ImageIndex = treeNode.SelectedImageIndex = ImageIndex4Item(item);
					parentNode.Nodes.Add(treeNode);

					if (item.SubProject != null)
					{
						// Only ImageIndex is overwritten, so SelectedImageIndex keeps the value
						// ImageIndex4Item chose.
						treeNode.ImageIndex = 1;
						AnalizeProjectItems(treeNode, item.SubProject.ProjectItems);
					}
					else
						AnalizeProjectItems(treeNode, item.ProjectItems);
				}
			}
		}

		/// <summary>
		/// The keyword must already be lower-case, as performSearch supplies it; an empty keyword
		/// matches every node because Contains("") is true.
		/// </summary>
		private void SearchNode(TreeNode treeNode, string keyword, List<TreeNode> matchedNodes)
		{
			if (treeNode.Text.ToLower().Contains(keyword))
				matchedNodes.Add(treeNode);

			foreach (TreeNode childTreeNode in treeNode.Nodes)
				this.SearchNode(childTreeNode, keyword, matchedNodes);
		}

		private void performSearch()
		{
			// Old hits are dropped first, so a search that finds nothing leaves the list empty and
			// the previous selection in place.
			matchedNodes.Clear();
			foreach (TreeNode treeNode in fileTree.Nodes)
				this.SearchNode(treeNode, fileName.Text.ToLower(), matchedNodes);

			if (this.matchedNodes.Count != 0)
			{
				this.fileTree.SelectedNode = matchedNodes[0];
				focusedSearchNodeIndex = 0;
			}
		}

		private void OpenSelectedFile()
		{
			// Top-level nodes hold a Project, so the cast yields null and nothing opens for them;
			// folders are rejected by the Kind check.
			ProjectItem projectItem = (this.fileTree.SelectedNode == null) ? null : this.fileTree.SelectedNode.Tag as ProjectItem;
			if (projectItem != null && projectItem.Kind == Constants.vsProjectItemKindPhysicalFile)
			{
				projectItem.Open(Constants.vsViewKindPrimary).Activate();
				this.DialogResult = DialogResult.OK;
			}
		}

		/// <summary>
		/// Returns an index into imageList. The extension tests are case-sensitive, so "Site.xml"
		/// gives 12 but "Site.XML" falls through to 6.
		/// </summary>
		private int ImageIndex4Item(ProjectItem projectItem)
		{
			switch (projectItem.Kind)
			{
				case Constants.vsProjectItemKindPhysicalFolder:
				case Constants.vsProjectItemKindSolutionItems:
					return 0;		// Folder

				case Constants.vsProjectItemKindPhysicalFile:
					if (projectItem.Name.EndsWith(".cs"))
						return 2;		// ClassCS
					if (projectItem.Name.EndsWith(".vb"))
						return 3;		// ClassVB
					if (projectItem.Name.EndsWith(".html") || projectItem.Name.EndsWith(".htm"))
						return 8;		// HTML
					if (projectItem.Name.EndsWith(".xsd"))
						return 5;		// Schema
					if (projectItem.Name.EndsWith(".css"))
						return 9;		// StyleSheet
					if (projectItem.Name.EndsWith(".xslt"))
						return 10;		// XSLT
					if (projectItem.Name.EndsWith(".config"))
						return 11;		// WebConfig
					if (projectItem.Name.EndsWith(".xml"))
						return 12;		// XML

					return 6;		// UtilityText
			}

			return 6;		// UtilityText
		}
		#endregion

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(QuickOpen));
			this.fileName = new System.Windows.Forms.TextBox();
			this.fileTree = new System.Windows.Forms.TreeView();
			this.imageList = new System.Windows.Forms.ImageList(this.components);
			this.SuspendLayout();
			// 
			// fileName
			// 
			this.fileName.Dock = System.Windows.Forms.DockStyle.Top;
			this.fileName.Location = new System.Drawing.Point(0, 0);
			this.fileName.Name = "fileName";
			this.fileName.Size = new System.Drawing.Size(292, 20);
			this.fileName.TabIndex = 0;
			this.fileName.KeyDown += new System.Windows.Forms.KeyEventHandler(this.fileName_KeyDown);
			// 
			// fileTree
			// 
			this.fileTree.Dock = System.Windows.Forms.DockStyle.Fill;
			this.fileTree.HideSelection = false;
			this.fileTree.ImageIndex = 6;
			this.fileTree.ImageList = this.imageList;
			this.fileTree.Location = new System.Drawing.Point(0, 20);
			this.fileTree.Name = "fileTree";
			this.fileTree.SelectedImageIndex = 6;
			this.fileTree.Size = new System.Drawing.Size(292, 250);
			this.fileTree.TabIndex = 1;
			this.fileTree.KeyDown += new System.Windows.Forms.KeyEventHandler(this.fileTree_KeyDown);
			// 
			// imageList
			// 
			this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
			this.imageList.TransparentColor = System.Drawing.Color.Transparent;
			this.imageList.Images.SetKeyName(0, "Folder");
			this.imageList.Images.SetKeyName(1, "VSProject");
			this.imageList.Images.SetKeyName(2, "ClassCS");
			this.imageList.Images.SetKeyName(3, "ClassVB");
			this.imageList.Images.SetKeyName(4, "Dataset");
			this.imageList.Images.SetKeyName(5, "Schema");
			this.imageList.Images.SetKeyName(6, "UtilityText");
			this.imageList.Images.SetKeyName(7, "WebUserControl");
			this.imageList.Images.SetKeyName(8, "HTML");
			this.imageList.Images.SetKeyName(9, "StyleSheet");
			this.imageList.Images.SetKeyName(10, "XSLT");
			this.imageList.Images.SetKeyName(11, "WebConfig");
			this.imageList.Images.SetKeyName(12, "XML");
			// 
			// QuickOpen
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(292, 270);
			this.Controls.Add(this.fileTree);
			this.Controls.Add(this.fileName);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
			this.Name = "QuickOpen";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "Quick Open";
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
