/************************************************
 *  Description:  Holds all global windows commands.
 * 
 *  This class contains all definitions of commands, which are defined as
 *  <Type> Identifier {get;set;}.
 *  
 *  The constructor instantiates each of the commands along with default key shortcuts, if applicable.
* ************************************************/

using System;
using System.Windows;
using System.Windows.Input;

namespace MFTDesktop
{
	/// <summary>
	/// Holds all global windows commands.
	/// </summary>
	public class RoutedCommands
	{
		/// <summary>
		/// Backing stores for the public static properties below; each starts null and is filled
		/// once by the static constructor, which writes through the property setters rather than to
		/// these fields directly.
		/// </summary>
		private static System.Windows.Input.RoutedUICommand m_NewRuleSet;
		private static System.Windows.Input.RoutedUICommand m_NewRule;
		private static System.Windows.Input.RoutedUICommand m_NewRootPath;
		private static System.Windows.Input.RoutedUICommand m_Refresh;
		private static System.Windows.Input.RoutedUICommand m_NewServerFolder;
		private static System.Windows.Input.RoutedUICommand m_NewDesktopFolder;
		private static System.Windows.Input.RoutedUICommand m_NewEndpointGroup;
		private static System.Windows.Input.RoutedUICommand m_NewSchedule;
		private static System.Windows.Input.RoutedUICommand m_NewIntervalSet;
		private static System.Windows.Input.RoutedUICommand m_NewInterval;
		private static System.Windows.Input.RoutedUICommand m_Delete;
		private static System.Windows.Input.RoutedUICommand m_Add;
		private static System.Windows.Input.RoutedUICommand m_Edit;
		private static System.Windows.Input.RoutedUICommand m_Invert;
		private static System.Windows.Input.RoutedUICommand m_SwitchDatabase;
		private static System.Windows.Input.RoutedUICommand m_NewServer;
		private static System.Windows.Input.RoutedUICommand m_NewListenConfig;
		private static System.Windows.Input.RoutedUICommand m_NewConnection;
		private static System.Windows.Input.RoutedUICommand m_NewAlertFilter;
		private static System.Windows.Input.RoutedUICommand m_NewStorageAccount;
		private static System.Windows.Input.RoutedUICommand m_LaunchEnterpriseStatus;
		private static System.Windows.Input.RoutedUICommand m_LaunchMFTFileStatus;
		private static System.Windows.Input.RoutedUICommand m_LaunchJobLog;
		private static System.Windows.Input.RoutedUICommand m_LaunchDetailStatus;
		private static System.Windows.Input.RoutedUICommand m_RescanRootPaths;
		private static System.Windows.Input.RoutedUICommand m_StateScanRequest;
		private static System.Windows.Input.RoutedUICommand m_StartSchedule;
		private static System.Windows.Input.RoutedUICommand m_MoveToFolderNode;
		private static System.Windows.Input.RoutedUICommand m_LaunchOptions;
		private static System.Windows.Input.RoutedUICommand m_EnableRuleSet;
		private static System.Windows.Input.RoutedUICommand m_NewTrigger;
		private static System.Windows.Input.RoutedUICommand m_NewTriggerAction;
		private static System.Windows.Input.RoutedUICommand m_NewTriggerEventGroup;
		private static System.Windows.Input.RoutedUICommand m_NewTriggerEvent;
		private static System.Windows.Input.RoutedUICommand m_ReplaceMachineReferences;
		private static System.Windows.Input.RoutedUICommand m_MRUDeleteDb;
		private static System.Windows.Input.RoutedUICommand m_ChangeHub;
		private static System.Windows.Input.RoutedUICommand m_ImportAgents;
		private static System.Windows.Input.RoutedUICommand m_ExportAgents;

		/// <summary>
		/// The runtime runs this static constructor once, before the first access to any static
		/// member of the class. Reading any command property therefore sees the instances created
		/// here, unless a caller has since replaced one, possibly with null, through a public
		/// setter. Each RoutedUICommand takes the text shown to users, its Name and the owner type.
		/// The commands do not depend on each other, so the assignments can be reordered freely.
		/// </summary>
		static RoutedCommands()
		{
			// create the keyboard shortcuts
			System.Windows.Input.InputGestureCollection CKeyRefresh = new System.Windows.Input.InputGestureCollection();
			
			// Key.F5 with ModifierKeys.None binds the bare key. The third argument is only the
			// display string, which a MenuItem bound to this command can show as its shortcut
			// text.
			CKeyRefresh.Add(new System.Windows.Input.KeyGesture(System.Windows.Input.Key.F5,System.Windows.Input.ModifierKeys.None,"F5"));
			// Refresh is the only command created with a gesture collection, so every other
			// command below has no default key shortcut. To give one a shortcut, build a
			// collection like CKeyRefresh and pass it as the fourth argument.
			Refresh			= new System.Windows.Input.RoutedUICommand("Refresh","refresh",typeof(RoutedCommands),CKeyRefresh);

			// The display text need not match the identifier: NewRuleSet is labelled New Job. A
			// search for a label seen in the UI should therefore look at the first argument of
			// these constructors, not at property names.
			NewRuleSet		= new System.Windows.Input.RoutedUICommand("New Job","newruleset",typeof(RoutedCommands));
			NewRule			= new System.Windows.Input.RoutedUICommand("New Rule","newrule",typeof(RoutedCommands));
			NewRootPath		= new System.Windows.Input.RoutedUICommand("New Root Path","newrootpath",typeof(RoutedCommands));
			// NewServerFolder is labelled New Computer Group, and NewDesktopFolder on the next
			// line is labelled New Job Group. This matches the Computer and Job wording used for
			// NewServer and NewRuleSet.
			NewServerFolder	= new System.Windows.Input.RoutedUICommand("New Computer Group","newserverfolder",typeof(RoutedCommands));
			NewDesktopFolder = new System.Windows.Input.RoutedUICommand("New Job Group","newdesktopfolder",typeof(RoutedCommands));
			NewEndpointGroup = new System.Windows.Input.RoutedUICommand("New Endpoint Group","newendpointgroup",typeof(RoutedCommands));
			NewIntervalSet	= new System.Windows.Input.RoutedUICommand("New Interval Set","newintervalset",typeof(RoutedCommands));
			NewInterval		= new System.Windows.Input.RoutedUICommand("New Interval","newinterval",typeof(RoutedCommands));

			// The Name strings mix lower case and Pascal case, and some differ from the property
			// name: DeleteItem for Delete, AddItem for Add and EditItem for Edit. Code that
			// compares a command's Name must use the exact string given here.
			Delete			= new System.Windows.Input.RoutedUICommand("Delete Item","DeleteItem",typeof(RoutedCommands));
			// NewSchedule carries the bare text and Name Schedule, with no New prefix, unlike the
			// creation commands around it.
			NewSchedule		= new System.Windows.Input.RoutedUICommand("Schedule","Schedule",typeof(RoutedCommands));
			Invert			= new System.Windows.Input.RoutedUICommand("Invert","Invert",typeof(RoutedCommands));
			Add				= new System.Windows.Input.RoutedUICommand("Add New Item","AddItem",typeof(RoutedCommands));
			Edit			= new System.Windows.Input.RoutedUICommand("Edit Item","EditItem",typeof(RoutedCommands));

			// These texts end in an ellipsis that is part of the Text string itself, so anything
			// that displays the command text shows it as well.
			SwitchDatabase	= new System.Windows.Input.RoutedUICommand("Switch Database...","SwitchDatabase",typeof(RoutedCommands));
			NewServer		= new System.Windows.Input.RoutedUICommand("New Computer...","NewServer",typeof(RoutedCommands));
			NewListenConfig	= new System.Windows.Input.RoutedUICommand("New Listen Config...","NewListenConfig", typeof(RoutedCommands));
			NewConnection	= new System.Windows.Input.RoutedUICommand("New Connection...","NewConnection",typeof(RoutedCommands));
			NewAlertFilter	= new System.Windows.Input.RoutedUICommand("New Alert Filter...","NewAlertFilter",typeof(RoutedCommands));
			NewStorageAccount = new System.Windows.Input.RoutedUICommand("New Storage Account...", "NewStorageAccount", typeof(RoutedCommands));
			// RoutedUICommand written without the namespace prefix is the same
			// System.Windows.Input type, resolved through the using directive at the top of the
			// file.
			LaunchEnterpriseStatus	= new RoutedUICommand("Start Enterprise Status", "LaunchEnterpriseStatus", typeof(RoutedCommands));
			LaunchMFTFileStatus = new System.Windows.Input.RoutedUICommand("Start MFT Status","LaunchMFTFileStatus",typeof(RoutedCommands));
			LaunchJobLog    = new System.Windows.Input.RoutedUICommand("Launch Job Log","LaunchJobLog",typeof(RoutedCommands));
			LaunchDetailStatus = new System.Windows.Input.RoutedUICommand("Start Detail Status","LaunchDetailStatus",typeof(RoutedCommands));
			// Unlike most entries, the texts for RescanRootPaths and StateScanRequest are full
			// sentences. A MenuItem bound to either command with no Header of its own shows that
			// whole sentence.
			RescanRootPaths = new System.Windows.Input.RoutedUICommand("Force a folder scan of each root path","RescanRootPaths",typeof(RoutedCommands));
			StateScanRequest	= new System.Windows.Input.RoutedUICommand("Force a state scan of the job","StateScanRequest",typeof(RoutedCommands));
			StartSchedule	= new System.Windows.Input.RoutedUICommand("Start Schedule","startschedule",typeof(RoutedCommands));
			
			// The property is MoveToFolderNode, but the Name registered for the command is just
			// Move, and its text is Move followed by a space and an ellipsis.
			MoveToFolderNode = new System.Windows.Input.RoutedUICommand("Move ...","Move",typeof(RoutedCommands));

			LaunchOptions   = new System.Windows.Input.RoutedUICommand("Options","Options",typeof(RoutedCommands));

			// EnableJob is written as one word in the display text, unlike the spaced labels of
			// the other commands. Its Name enableruleset follows the property name instead.
			EnableRuleSet   = new System.Windows.Input.RoutedUICommand("EnableJob","enableruleset",typeof(RoutedCommands));

			NewTrigger				= new System.Windows.Input.RoutedUICommand("New Trigger","NewTrigger",typeof(RoutedCommands));
			NewTriggerAction		= new System.Windows.Input.RoutedUICommand("New Trigger Action","NewTriggerAction",typeof(RoutedCommands));
			NewTriggerEventGroup	= new System.Windows.Input.RoutedUICommand("New Trigger Event Group...","NewTriggerEventGroup",typeof(RoutedCommands));
			NewTriggerEvent			= new System.Windows.Input.RoutedUICommand("New Trigger Event","NewTriggerEvent",typeof(RoutedCommands));
			ReplaceMachineReferences = new System.Windows.Input.RoutedUICommand("Replace Machine References...", "ReplaceMachineReferences", typeof(RoutedCommands));
			MRUDeleteDb = new System.Windows.Input.RoutedUICommand("Delete Database from MRU list", "MRUDeleteDb", typeof(RoutedCommands));
			ChangeHub = new System.Windows.Input.RoutedUICommand("Change Hub to a different machine...", "ChangeHub", typeof(RoutedCommands));

			// Agent import/export from Database
			ImportAgents = new System.Windows.Input.RoutedUICommand("Import Agents...", "ImportAgents", typeof(RoutedCommands));
			ExportAgents = new System.Windows.Input.RoutedUICommand("Export Agents...", "ExportAgents", typeof(RoutedCommands));

		}

		/// <summary>
		/// Every property follows this pattern: a public static getter and setter over the matching
		/// m_ field, with no checks. Assigning a new command replaces it only for later readers.
		/// Command bindings and sources that already hold the old instance keep it, and a null
		/// assigned here is returned as is.
		/// </summary>
		public static System.Windows.Input.RoutedUICommand NewRuleSet
		{
			get
			{
				return m_NewRuleSet;
			}
			// The class raises no change notification of any kind, so a binding that has already
			// read one of these static properties does not see a later replacement.
			set
			{
				m_NewRuleSet = value;
			}
		}
		
		public static System.Windows.Input.RoutedUICommand NewRule
		{
			get
			{
				return m_NewRule;
			}
			set
			{
				m_NewRule = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewRootPath
		{
			get
			{
				return m_NewRootPath;
			}
			set
			{
				m_NewRootPath = value;
			}
		}

		/// <summary>
		/// Refresh is the one property whose command carries a default input gesture (F5).
		/// Replacing it through the setter drops that gesture unless the new command is built with
		/// one.
		/// </summary>
		public static System.Windows.Input.RoutedUICommand Refresh
		{
			get
			{
				return m_Refresh;
			}
			set
			{
				m_Refresh = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewServerFolder
		{
			get
			{
				return m_NewServerFolder;
			}
			set
			{
				m_NewServerFolder = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewDesktopFolder
		{
			get
			{
				return m_NewDesktopFolder;
			}
			set
			{
				m_NewDesktopFolder = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewEndpointGroup
		{
			get
			{
				return m_NewEndpointGroup;
			}
			set
			{
				m_NewEndpointGroup = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewSchedule
		{
			get
			{
				return m_NewSchedule;
			}
			set
			{
				m_NewSchedule = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewIntervalSet
		{
			get
			{
				return m_NewIntervalSet;
			}
			set
			{
				m_NewIntervalSet = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewInterval
		{
			get
			{
				return m_NewInterval;
			}
			set
			{
				m_NewInterval = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand Delete
		{
			get
			{
				return m_Delete;
			}
			set
			{
				m_Delete = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand Add
		{
			get
			{
				return m_Add;
			}
			set
			{
				m_Add = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand Edit
		{
			get
			{
				return m_Edit;
			}
			set
			{
				m_Edit = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand Invert
		{
			get
			{
				return m_Invert;
			}
			set
			{
				m_Invert = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand SwitchDatabase
		{
			get
			{
				return m_SwitchDatabase;
			}
			set
			{
				m_SwitchDatabase = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewServer
		{
			get
			{
				return m_NewServer;
			}
			set
			{
				m_NewServer = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewListenConfig
		{
			get
			{
				return m_NewListenConfig;
			}
			set
			{
				m_NewListenConfig = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewConnection
		{
			get
			{
				return m_NewConnection;
			}
			set
			{
				m_NewConnection = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewAlertFilter
		{
			get
			{
				return m_NewAlertFilter;
			}
			set
			{
				m_NewAlertFilter = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewStorageAccount
		{
			get
			{
				return m_NewStorageAccount;
			}
			set
			{
				m_NewStorageAccount = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand LaunchEnterpriseStatus
		{
			get
			{
				return m_LaunchEnterpriseStatus;
			}
			set
			{
				m_LaunchEnterpriseStatus = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand LaunchMFTFileStatus
		{
			get
			{
				return m_LaunchMFTFileStatus;
			}
			set
			{
				m_LaunchMFTFileStatus = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand LaunchJobLog
		{
			get
			{
				return m_LaunchJobLog;
			}
			set
			{
				m_LaunchJobLog = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand  LaunchDetailStatus 
		{ 
			get
			{
				return m_LaunchDetailStatus;
			}
			set
			{
				m_LaunchDetailStatus = value;
			}
		}


		public static System.Windows.Input.RoutedUICommand  RescanRootPaths
		{ 
			get
			{
				return m_RescanRootPaths;
			}
			set
			{
				m_RescanRootPaths = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand StateScanRequest
		{
			get
			{
				return m_StateScanRequest;
			}
			set
			{
				m_StateScanRequest = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand StartSchedule
		{ 
			get
			{
				return m_StartSchedule;
			}
			set
			{
				m_StartSchedule = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand MoveToFolderNode
		{ 
			get
			{
				return m_MoveToFolderNode;
			}
			set
			{
				m_MoveToFolderNode = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand LaunchOptions
		{ 
			get
			{
				return m_LaunchOptions;
			}
			set
			{
				m_LaunchOptions = value;
			}
		}
		public static System.Windows.Input.RoutedUICommand EnableRuleSet
		{ 
			get
			{
				return m_EnableRuleSet;
			}
			set
			{
				m_EnableRuleSet = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewTrigger
		{
			get
			{
				return m_NewTrigger;
			}
			set
			{
				m_NewTrigger = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewTriggerAction
		{
			get
			{
				return m_NewTriggerAction;
			}
			set
			{
				m_NewTriggerAction = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewTriggerEventGroup
		{
			get
			{
				return m_NewTriggerEventGroup;
			}
			set
			{
				m_NewTriggerEventGroup = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand NewTriggerEvent
		{
			get
			{
				return m_NewTriggerEvent;
			}
			set
			{
				m_NewTriggerEvent = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand ReplaceMachineReferences
		{
			get
			{
				return m_ReplaceMachineReferences;
			}
			set
			{
				m_ReplaceMachineReferences = value;
			}
		}

		public static System.Windows.Input.RoutedUICommand MRUDeleteDb
		{
			get
			{
				return m_MRUDeleteDb;
			}
			set
			{
				m_MRUDeleteDb = value;
			}
		}


		public static System.Windows.Input.RoutedUICommand ChangeHub
		{
			get
			{
				return m_ChangeHub;
			}
			set
			{
				m_ChangeHub = value;
			}
		}

		// Agent import/export from Database

		public static System.Windows.Input.RoutedUICommand ImportAgents
		{
			get
			{
				return m_ImportAgents;
			}
			set
			{
				m_ImportAgents = value;
			}
		}

		/// <summary>
		/// This is the last command property. Adding a command means adding a field, a property of
		/// this shape and an assignment in the static constructor; without that assignment the
		/// getter returns null.
		/// </summary>
		public static System.Windows.Input.RoutedUICommand ExportAgents
		{
			get
			{
				return m_ExportAgents;
			}
			set
			{
				m_ExportAgents = value;
			}
		}

	}
}
