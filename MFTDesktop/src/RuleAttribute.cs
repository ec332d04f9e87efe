/*
 * Exposes one file system attribute of a rule as four bindable booleans (include, exclude, force
 * on, force off) that read and write bits in the parent RuleObject's attribute masks. The
 * constructor maps the RuleAttrs value to a FileAttributes bit, a label and a tooltip, and hides
 * some controls through the Visibility properties. The folder flag chosen at construction picks
 * the folder masks or the file masks for every property. Turning a flag on clears that bit from
 * its opposite mask, and each setter raises PropertyChanged for both flags of its pair.
 */
using System;
using System.Windows;
using System.ComponentModel;

namespace MFTDesktop
{
	/// <summary>
	/// Maps a file or folder attribute to the include, exclude and force settings of a rule.
	/// </summary>
	public class RuleAttribute : INotifyPropertyChanged
	{
		#region PUBLIC TYPES

		/// <summary>
		/// These values only select a case in the constructor switch; they are not FileAttributes
		/// bits, which come from m_FileAttr instead.
		/// </summary>
		public enum RuleAttrs
		{
			Normal = 1,
			Hidden = 2,
			System = 3,
			ReadOnly = 4,
			Archive = 5,
			Indexed = 6,
			Offline = 7,
			SymLink = 8,
			Folder = 9,
			/// <summary>
			/// Directory has no case of its own in the constructor, so it takes the default branch:
			/// Name Unknown, an empty tooltip and m_FileAttr left at 0.
			/// </summary>
			Directory = 16,
		}
		#endregion

		/// <summary>
		/// All flag state lives in this rule's masks and this object only views them, so two
		/// RuleAttribute objects on the same rule and attribute share their state.
		/// </summary>
		private RuleObject					m_ParentRule;

		private RuleAttrs					m_AttrType;

		/// <summary>
		/// This is the single bit tested and changed in the parent masks, for example
		/// FileAttributes.Hidden (0x2).
		/// </summary>
		private System.IO.FileAttributes	m_FileAttr;

		private string						m_Name = "";

		private string						_ToolTip = "";

		private bool						m_IsForFolders;

		/// <summary>
		/// This stays at its default, Visibility.Visible, for every attribute except Folder. The
		/// same holds for the ForceOnVisibility and ForceOffVisibility auto-properties, which only
		/// some cases set to Hidden.
		/// </summary>
		private Visibility					_ExcludeIfVisibility;

		/// <summary>
		/// ParentRule is stored without a null check, so a null parent makes every flag getter and
		/// setter throw NullReferenceException on first use.
		/// </summary>
		public RuleAttribute(RuleObject ParentRule, RuleAttrs AttrType, bool IsForFolders = false)
		{
			m_ParentRule = ParentRule;

			m_AttrType = AttrType;

			m_IsForFolders = IsForFolders;

			switch(m_AttrType)
			{
				case RuleAttrs.Normal:
					m_Name = "Normal";
					// Only Normal and SymLink change their text with IsForFolders; every other
					// case gives files and folders the same label and tooltip.
					if( IsForFolders == true )  _ToolTip = "For folders, \"Normal\" is the absence of Hidden and System attributes. ";
					else _ToolTip = "\"Normal\" is the absence of the Read-only, Hidden, and System attributes or a file. ";
					m_FileAttr = System.IO.FileAttributes.Normal;
					// Force on and force off are hidden for Normal, System, Offline, SymLink and
					// Folder; only Hidden, ReadOnly, Archive and Indexed keep them visible.
					ForceOffVisibility = Visibility.Hidden;
					ForceOnVisibility = Visibility.Hidden;
					break;
				case RuleAttrs.Hidden:
					m_Name = "Hidden";
					_ToolTip = "Hidden files do not normally need to be replicated since they are usually temporary files, such as a cache. " +
						"Include this attribute if you want to use folder truncate deletes, which would be blocked if hidden files remain in a folder. ";
					m_FileAttr = System.IO.FileAttributes.Hidden;
					break;
				case RuleAttrs.System:
					m_Name = "System";
					_ToolTip = "System files do not normally need to be replicated since they are installed as part of the operating system or application. " +
						"Include this attribute if you want to use folder truncate deletes, which would be blocked if system files remain in a folder. ";
					m_FileAttr = System.IO.FileAttributes.System;
					ForceOffVisibility = Visibility.Hidden;
					ForceOnVisibility = Visibility.Hidden;
					break;
				case RuleAttrs.ReadOnly:
					m_Name = "Read-Only";
					_ToolTip = "Read-Only attributes are used to prevent files from being altered. ";
					m_FileAttr = System.IO.FileAttributes.ReadOnly;
					break;
				case RuleAttrs.Archive:
					m_Name = "Archive";
					_ToolTip = "The Archive attribute is rarely used and not recommended. It represents an unreliable flag that indicates that a file has been altered and has not been backed up. ";
					m_FileAttr = System.IO.FileAttributes.Archive;
					break;
				case RuleAttrs.Indexed:
					m_Name = "Indexed";
					_ToolTip = "To select or exclude files or folders that are marked as indexed by the content system. ";
					// Indexed is mapped to the NotContentIndexed bit (0x2000), so that is the bit
					// the masks record for it.
					m_FileAttr = System.IO.FileAttributes.NotContentIndexed;
					break;
				case RuleAttrs.Offline:
					m_Name = "Offline";
					_ToolTip = "This attribute indicates that the file data is physically moved to offline storage. This attribute is used by Remote Storage, which is the hierarchical storage management software. ";
					m_FileAttr = System.IO.FileAttributes.Offline;
					ForceOffVisibility = Visibility.Hidden;
					ForceOnVisibility = Visibility.Hidden;
					break;
				case RuleAttrs.SymLink:
					if(IsForFolders)
					{
						m_Name = "Reparse Point";
						_ToolTip = "The folder contains a Reparse Point or Mount Point. ";
					}
					else
					{
						m_Name = "Symbolic Link";
						_ToolTip = "The file is a Symbolic Link or contains a Reparse Point. ";
					}
					m_FileAttr = System.IO.FileAttributes.ReparsePoint;
					ForceOffVisibility = Visibility.Hidden;
					ForceOnVisibility = Visibility.Hidden;
					break;
				case RuleAttrs.Folder:
					m_Name = "Use Folder Attributes to copy empty folders";
					_ToolTip = "Include this attribute if you want empty folders to be created. You must select this option if you want to filter on other folder attributes. Folder attributes are only considered for the creation of empty folders. Folders are always created when files are copied to a destination folder. ";
					m_FileAttr = System.IO.FileAttributes.Directory;
					// Folder is the only attribute that also hides the exclude control, which
					// leaves just the include flag visible.
					_ExcludeIfVisibility = Visibility.Hidden;
					ForceOffVisibility = Visibility.Hidden;
					ForceOnVisibility = Visibility.Hidden;
					break;
				// With m_FileAttr left at 0, every getter returns false because (mask & 0) is 0.
				// Every setter leaves the masks unchanged: for true the test (mask & 0) != 0
				// fails, and for false mask &= ~0 keeps all bits. The events are still raised.
				default:
					m_Name = "Unknown";
					_ToolTip = "";
					break;
			}
		}

		public string Name
		{
			get{return m_Name;}
		}

		public string ToolTip
		{
			get{return _ToolTip;}
		}

		public Visibility ExcludeIfVisibility
		{
			get{return _ExcludeIfVisibility;}
		}

		/// <summary>
		/// Example for the file attribute Hidden (0x2) with IncludeAttrs 0x1 and ExcludeAttrs 0x2:
		/// setting true gives IncludeAttrs 0x3 and ExcludeAttrs 0x0. Setting false clears only the
		/// include bit and never touches the exclude mask.
		/// </summary>
		public bool ApplyIf
		{
			set
			{
				if(m_IsForFolders == true)
				{
					if(value == true)
					{
						// The opposite bit is cleared only when the include bit was not already
						// set, so setting true on a bit already included leaves the exclude mask
						// as it is.
						if((m_ParentRule.FolderIncludeAttrs & (Int32)m_FileAttr) != (Int32)m_FileAttr)
						{
							m_ParentRule.FolderIncludeAttrs |= (Int32)m_FileAttr;
							m_ParentRule.FolderExcludeAttrs &= ~(Int32)m_FileAttr;
						}
					}
					else
					{
						if((m_ParentRule.FolderIncludeAttrs & (Int32)m_FileAttr) == (Int32)m_FileAttr)
							m_ParentRule.FolderIncludeAttrs &= ~(Int32)m_FileAttr;
					}
				}
				else
				{
					if(value == true)
					{
						if((m_ParentRule.IncludeAttrs & (Int32)m_FileAttr) != (Int32)m_FileAttr)
						{
							m_ParentRule.IncludeAttrs |= (Int32)m_FileAttr;
							m_ParentRule.ExcludeAttrs &= ~(Int32)m_FileAttr;
						}
					}
					else
					{
						if((m_ParentRule.IncludeAttrs & (Int32)m_FileAttr) == (Int32)m_FileAttr)
							m_ParentRule.IncludeAttrs &= ~(Int32)m_FileAttr;
					}
				}

				// Both names are raised because turning one flag on may clear the other, so a
				// bound checkbox for the opposite flag must reread its value.
				OnProperyChanged("ExcludeIf");
				OnProperyChanged("ApplyIf");
			}
			get
			{
				// This tests for any shared bit rather than full equality; with a single-bit
				// attribute the two tests give the same result.
				if(m_IsForFolders == true)return ((m_ParentRule.FolderIncludeAttrs & (Int32)m_FileAttr) != 0);
				return((m_ParentRule.IncludeAttrs & (Int32)m_FileAttr) != 0);
			}
		}

		/// <summary>
		/// Mirror of ApplyIf on the exclude masks: true sets the bit in the exclude mask and clears
		/// it from the include mask, while false clears only the exclude bit.
		/// </summary>
		public bool ExcludeIf
		{
			set
			{
				if(m_IsForFolders == true)
				{
					if(value == true)
					{
						if((m_ParentRule.FolderExcludeAttrs & (Int32)m_FileAttr) != (Int32)m_FileAttr)
						{
							m_ParentRule.FolderExcludeAttrs |= (Int32)m_FileAttr;
							m_ParentRule.FolderIncludeAttrs &= ~(Int32)m_FileAttr;
						}
					}
					else
					{
						if((m_ParentRule.FolderExcludeAttrs & (Int32)m_FileAttr) == (Int32)m_FileAttr)
							m_ParentRule.FolderExcludeAttrs &= ~(Int32)m_FileAttr;
					}
				}
				else
				{
					if(value == true)
					{
						if((m_ParentRule.ExcludeAttrs & (Int32)m_FileAttr) != (Int32)m_FileAttr)
						{
							m_ParentRule.ExcludeAttrs |= (Int32)m_FileAttr;
							m_ParentRule.IncludeAttrs &= ~(Int32)m_FileAttr;
						}
					}
					else
					{
						if((m_ParentRule.ExcludeAttrs & (Int32)m_FileAttr) == (Int32)m_FileAttr)
							m_ParentRule.ExcludeAttrs &= ~(Int32)m_FileAttr;
					}
				}

				OnProperyChanged("ExcludeIf");
				OnProperyChanged("ApplyIf");
			}
			get
			{
				if(m_IsForFolders == true)return((m_ParentRule.FolderExcludeAttrs & (Int32)m_FileAttr) != 0);
				return((m_ParentRule.ExcludeAttrs & (Int32)m_FileAttr) != 0);
			}
		}

		/// <summary>
		/// Same pattern as ApplyIf on the force masks. For example, with ReadOnly (0x1) and
		/// ForceOffAttrs 0x1, setting true gives ForceOnAttrs 0x1 and ForceOffAttrs 0x0.
		/// </summary>
		public bool ForceOn
		{
			set
			{
				if(m_IsForFolders == true)
				{
					if(value == true)
					{
						if((m_ParentRule.FolderForceOnAttrs & (Int32)m_FileAttr) != (Int32)m_FileAttr)
						{
							m_ParentRule.FolderForceOnAttrs |= (Int32)m_FileAttr;
							m_ParentRule.FolderForceOffAttrs &= ~(Int32)m_FileAttr;
						}
					}
					else
					{
						if((m_ParentRule.FolderForceOnAttrs & (Int32)m_FileAttr) == (Int32)m_FileAttr)
							m_ParentRule.FolderForceOnAttrs &= ~(Int32)m_FileAttr;
					}
				}
				else
				{
					if(value == true)
					{
						if((m_ParentRule.ForceOnAttrs & (Int32)m_FileAttr) != (Int32)m_FileAttr)
						{
							m_ParentRule.ForceOnAttrs |= (Int32)m_FileAttr;
							m_ParentRule.ForceOffAttrs &= ~(Int32)m_FileAttr;
						}
					}
					else
					{
						if((m_ParentRule.ForceOnAttrs & (Int32)m_FileAttr) == (Int32)m_FileAttr)
							m_ParentRule.ForceOnAttrs &= ~(Int32)m_FileAttr;
					}
				}

				// Only the force pair is raised, because this setter never changes the include or
				// exclude masks.
				OnProperyChanged("ForceOn");
				OnProperyChanged("ForceOff");
			}
			get
			{
				if(m_IsForFolders == true)return((m_ParentRule.FolderForceOnAttrs & (Int32)m_FileAttr) != 0);
				return((m_ParentRule.ForceOnAttrs & (Int32)m_FileAttr) != 0);
			}
		}

		public bool ForceOff
		{
			set
			{
				if(m_IsForFolders == true)
				{
					if(value == true)
					{
						if((m_ParentRule.FolderForceOffAttrs & (Int32)m_FileAttr) != (Int32)m_FileAttr)
						{
							m_ParentRule.FolderForceOffAttrs |= (Int32)m_FileAttr;
							m_ParentRule.FolderForceOnAttrs &= ~(Int32)m_FileAttr;
						}
					}
					else
					{
						if((m_ParentRule.FolderForceOffAttrs & (Int32)m_FileAttr) == (Int32)m_FileAttr)
							m_ParentRule.FolderForceOffAttrs &= ~(Int32)m_FileAttr;
					}
				}
				else
				{
					if(value == true)
					{
						if((m_ParentRule.ForceOffAttrs & (Int32)m_FileAttr) != (Int32)m_FileAttr)
						{
							m_ParentRule.ForceOffAttrs |= (Int32)m_FileAttr;
							m_ParentRule.ForceOnAttrs &= ~(Int32)m_FileAttr;
						}
					}
					else
					{
						if((m_ParentRule.ForceOffAttrs & (Int32)m_FileAttr) == (Int32)m_FileAttr)
							m_ParentRule.ForceOffAttrs &= ~(Int32)m_FileAttr;
					}
				}

				OnProperyChanged("ForceOn");
				OnProperyChanged("ForceOff");
			}
			get
			{
				if(m_IsForFolders == true)return((m_ParentRule.FolderForceOffAttrs & (Int32)m_FileAttr) != 0);
				return((m_ParentRule.ForceOffAttrs & (Int32)m_FileAttr) != 0);
			}
		}

		/// <summary>
		/// These are plain auto-properties with no change notification, so changing them after a
		/// view has bound does not update that view.
		/// </summary>
		public Visibility ForceOnVisibility
		{
			set;
			get;
		}

		public Visibility ForceOffVisibility
		{
			set;
			get;
		}

		/// <summary>
		/// Called from every flag setter after the masks change; it does nothing when no handler is
		/// attached.
		/// </summary>
		void OnProperyChanged(string propname)
		{
			if(PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propname));
			}
		}

		/// <summary>
		/// Raised with the name of each flag whose value may have changed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged;
	}
}
