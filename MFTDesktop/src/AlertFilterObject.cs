using MFTDbHubLib;
using MFTConnectorLib;
using JalmeDor;
using MFTCommonLib;
using WelreRix;
using LandaRia;
using SPIStdEnumLib;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;

using System.Runtime.CompilerServices;


using System.Collections.ObjectModel;

using System.Windows;
using SPIWPFLib;

using System.Windows.Controls;
using SPIStdBaseWLib;

using System.Data.Entity;
using System.Linq.Expressions;

namespace MFTDesktop
{
  /// <summary>
  /// This class models alert status filters.  Each alert status may have many Alert Filters.
  /// This class handles Alert Filters that apply to the rule set, as well as the default filters for the master rule set.
  /// The default master rule set filters are stored preinitialized in the database.  Users cannot add, delete, or modify
  /// default filter, only Filters for rule sets.
  /// </summary>
  public partial class AlertFilterObject : MFTObject
  {
    private const string ModuleName = "AlertFilterObject";


    MFTDbHubLib.AlertFilter m_AlertFilterEntity = null;

    private Guid m_ParentRuleSetId = Guid.Empty;

    // Points to currently selected AlertDefinition
    private Guid m_AlertDfnId = Guid.Empty;

    // All AlertDefinitions (not AlertDefns) on the current connection.
    List<AlertDefn> m_AlertDefinitions = new List<AlertDefn>();

    // Used to run wizards
    private WizardWindow m_WizardWindow = null;

    // the state of the alert.
    private MFTEnums.AlertFilter_States m_State = MFTEnums.AlertFilter_States.eAlertNo;

    // Visibility of alert's value.  Defaults to collapsed.
    private Visibility m_AlertValueVisibility = Visibility.Collapsed;

    // the condition that must be met to trigger this alert.
    private MFTEnums.AlertFilter_FilterTypes m_AlertFilterType;

    // non condition related value for this alert.
    private short m_AlertFilterValue;

    // The Alert Definition we are currently attached to.
    private AlertDefn m_AlertDefinition = null;
    // Use private field 2 control data updating
    private bool m_IsNewObj = false;

    // Cache the guid for the master rule set.
    private Guid m_DefaultAlertDfnId = System.Guid.Empty;

    // The dictionary containing the default alert filters for each of the filter types.
    private Dictionary<MFTEnums.AlertFilter_FilterTypes, AlertFilterObject> m_SystemAlertFilters =
        new Dictionary<MFTEnums.AlertFilter_FilterTypes, AlertFilterObject>();

    // states - the state of an alert. eAlertNo means no alert, eAlertYes means alert
    // and eAlertBlock means block the job from starting.
    public class AlertFilterState
    {
      public MFTEnums.AlertFilter_States State { get; set; }
      public bool IsSystemAlert { get; set; }
      public string StateName
      {
        get
        {
          string functionReturnValue = null;
          switch (State)
          {
            case MFTEnums.AlertFilter_States.eAlertYes:
              functionReturnValue = "Alert";
              break;
            case MFTEnums.AlertFilter_States.eAlertBlock:
              functionReturnValue = "Block";
              break;
            case MFTEnums.AlertFilter_States.eAlertNo:

              // IsSystemAlert marks a master default. There, eAlertNo means no alert at all; on a
              // rule set it means the master value is inherited.
              if (IsSystemAlert)
                functionReturnValue = "No Alert";
              else
                functionReturnValue = "Inherit";
              break;
            default:
              functionReturnValue = "";
              break;
          }
          return functionReturnValue;
        }
      }
    }


    // Alert Filter Types - limit to those currently in use.
    public class AlertFilterDefn
    {
      public string DisplayText { get; set; }
      public short ID { get; set; }
    }


    #region "INotifyPropertyChanged Properties/Methods"


    /// <summary>
    /// Used when binding to frmTreeNodeProp
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public override string TreeNodeText
    {
      get { return this.ObjectName; }
    }

    #endregion


    #region "Constructor"

    /// <summary>
    /// This constructor will only be called incase of master rule set
    /// </summary>
    /// <param name="AlertDefnId"></param>
    /// <param name="RuleSetId"></param>
    /// <remarks></remarks>
    public AlertFilterObject(MFTEnums.AlertFilter_FilterTypes FilterType, System.Guid AlertDefId, System.Guid RuleSetId, MFTObject ParentObj)
    {
      m_ParentRuleSetId = RuleSetId;
      m_AlertDfnId = AlertDefId;
      m_AlertFilterType = FilterType;
      this.ParentObject = ParentObj;
      m_IsNewObj = true;
      NameIsReadOnly = true;
      // Children notify the object of changes.  Some of these changes may affect the
      // tree node display.  So raise the MustRaiseParentHasChanges event.
      MustRaiseParentHasChanges = true;
      // The entity must exist before SetOriginalValues, which reads every field from it.
      CreateNewAlertFilter();
      SetOriginalValues();
      SetUIProperties();
    }

    public AlertFilterObject(MFTDbHubLib.AlertFilter AlertFilterEntity, MFTObject ParentObj)
    {
      m_AlertFilterEntity = AlertFilterEntity;
      this.ParentObject = ParentObj;
      // The entity is read here before the null check below, so a null entity throws at this
      // point.
      m_ParentRuleSetId = m_AlertFilterEntity.RuleSetId;
      SetObjectImageName();
      // AlertFilterType and State come only from SetOriginalValues, so this call must run before
      // SetValueVisibility.
      if (m_AlertFilterEntity != null)
        SetOriginalValues();
      SetValueVisibility();
      NameIsReadOnly = true;
      // Children notify the object of changes.  Some of these changes may affect the
      // tree node display.  So raise the MustRaiseParentHasChanges event.
      MustRaiseParentHasChanges = true;
      SetUIProperties();
    }

    #endregion

    #region "Properties"

    /// <summary>
    /// This AlertDefn's Guid
    /// </summary> 
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public Guid AlertFilterId
    {
      get
      {
        Guid AlertFilterId;
        AlertFilterId = default(Guid);
        AlertFilterId = System.Guid.Empty;
        if (m_AlertFilterEntity != null)
          AlertFilterId = m_AlertFilterEntity.AlertFilterId;
        return AlertFilterId;
      }
    }

    public override bool CanUpdate
    {
      get { return base.CanUpdate ; }
    }

    /// <summary>
    /// This AlertDefn's PK Id
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public Guid AlertDfnId
    {
      get { return m_AlertDfnId; }
      set
      {
        if (value != m_AlertDfnId)
        {
          m_AlertDfnId = value;
          // Must raise change and validate event so enabled/disable of ok button when selection changed.
          this.OnPropertyChanged("AlertDfnId");
        }
      }
    }


    /// <summary>
    /// This AlertDefnName is the common name used within this application.
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public string AlertDefinitionName
    {
      get
      {
        string functionReturnValue = null;
        functionReturnValue = "";
        if (m_AlertDefinition != null)
        {
          functionReturnValue = m_AlertDefinition.AlertName;
        }
        return functionReturnValue;
      }
    }


    /// <summary>
    /// This is the type of this alert filter.
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public MFTEnums.AlertFilter_FilterTypes AlertFilterType
    {
      get { return m_AlertFilterType; }
      set
      {
        if (value != m_AlertFilterType)
        {
          m_AlertFilterType = value;
          OnPropertyChanged("FilterTypeName", true);
          OnPropertyChanged("AlertFilterType");
        }
      }
    }

    /// <summary>
    /// This contains all possible alert filter types
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public List<AlertFilterDefn> AlertFilterTypes
    {
      get
      {
        List<AlertFilterDefn> functionReturnValue = new List<AlertFilterDefn>();
        AlertFilterDefn afdDefn = null;
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "Job Failure";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnFailedJobs;
        functionReturnValue.Add(afdDefn);
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "Offline";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnOfflinePaths;
        functionReturnValue.Add(afdDefn);
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "Schedule Missed";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnScheduleErrors;
        functionReturnValue.Add(afdDefn);
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "File changed in multiple locations";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnConflicts;
        functionReturnValue.Add(afdDefn);
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "Unlicensed";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnUnlicensed;
        functionReturnValue.Add(afdDefn);
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "Machine Identification";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnMachineErrors;
        functionReturnValue.Add(afdDefn);
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "Login Failure";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnLoginErrors;
        functionReturnValue.Add(afdDefn);
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "Job or Root Path is Added or Altered";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnJobRootChange;
        functionReturnValue.Add(afdDefn);
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "Job or Root Path is Deleted";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnJobRootDelete;
        functionReturnValue.Add(afdDefn);
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "Restore Action Completed";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnRestoreCompleted;
        functionReturnValue.Add(afdDefn);
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "Other Warnings";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnWarnings;
        functionReturnValue.Add(afdDefn);
        afdDefn = new AlertFilterDefn();
        afdDefn.DisplayText = "Other Exceptions";
        afdDefn.ID = (short)MFTEnums.AlertFilter_FilterTypes.eAlertOnExceptions;
        functionReturnValue.Add(afdDefn);
        return functionReturnValue;
      }
    }


    /// <summary>
    /// This property is the same as AlertStatus.
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public ObservableCollection<AlertFilterState> AlertStates
    {
      get
      {
        ObservableCollection<AlertFilterState> functionReturnValue = null;
        functionReturnValue = new ObservableCollection<AlertFilterState>();
        // This condition occurs when the user has not changed the "Inherit" alert filter to "Alert".
        // To save space in the database, users can inherit the master rule set's definition of Alert (or default).
        // This definition can be changed on a per-rule set basis, but only by creating a new Alert Filter and giving it
        // the needed alert state.  The "Inherit" alert does not exist in the database.
        // if the user changes this to Alert, then Inherit will disappear and Alert will be saved to the database.
        // Therefore, this record exists ONLY in the combobox, not in the database
        AlertFilterState afState = new AlertFilterState();
        afState.State = MFTEnums.AlertFilter_States.eAlertNo;
        // A filter with an empty RuleSetId is a master (system) default. There, eAlertNo is shown
        // as "No Alert". For a rule set filter it is shown as "Inherit", because no row exists and
        // the master value applies.
        afState.IsSystemAlert = (m_AlertFilterEntity.RuleSetId == System.Guid.Empty);
        functionReturnValue.Add(afState);
        // this establishes an alert condition.
        afState = new AlertFilterState();
        afState.State = MFTEnums.AlertFilter_States.eAlertYes;
        afState.IsSystemAlert = (m_AlertFilterEntity.RuleSetId == System.Guid.Empty);
        functionReturnValue.Add(afState);
        // Block is offered only for rule set filters, so a master default can only be No Alert or
        // Alert in this list.
        if (m_AlertFilterEntity.RuleSetId != System.Guid.Empty)
        {
          // this stops the job from starting at all.
          afState = new AlertFilterState();
          afState.State = MFTEnums.AlertFilter_States.eAlertBlock;
          afState.IsSystemAlert = false;
          functionReturnValue.Add(afState);
        }
        return functionReturnValue;
      }
    }

    /// <summary>
    /// The states are: eAlertNo, eAlertYes, and eAlertBlock
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public MFTEnums.AlertFilter_States State
    {
      get { return m_State; }
      set
      {
        if (value != m_State)
        {
          m_State = value;
          OnPropertyChanged("State");
          // when the state is changed, the only filter type we allow a value for is eAlertOnOfflinePaths.
          SetValueVisibility();
        }
      }
    }

    /// <summary>
    /// The visibility of the value for this Alert filter.
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public Visibility AlertValueVisibility
    {
      get { return m_AlertValueVisibility; }
      set
      {
        if (value != m_AlertValueVisibility)
        {
          m_AlertValueVisibility = value;
          OnPropertyChanged("AlertValueVisibility", true);
        }
      }
    }

    /// <summary>
    /// The name of this filter type (retrieved from strings table).
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public string FilterTypeName
    {
      // The name comes from the shared enum helper, so AlertFilterType raises FilterTypeName as
      // well when it changes.
      get { return MFTEnums.AlertFilter_FilterTypeName(m_AlertFilterType); }
    }


    /// <summary>
    /// The value associated with this alert (number of minutes offline, for instance).
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public short AlertFilterValue
    {
      get { return m_AlertFilterValue; }
      set
      {
        if (value != m_AlertFilterValue)
        {
          m_AlertFilterValue = value;
          OnPropertyChanged("AlertFilterValue");
        }
      }
    }

    /// <summary>
    /// Text that describes what conditions trigger this alert.
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public string ValueDescription
    {
      get
      {
        string functionReturnValue = null;

        switch (m_AlertFilterType)
        {
          case MFTEnums.AlertFilter_FilterTypes.eAlertOnFailedJobs:
          {
            functionReturnValue = "An alert is sent if a job aborts unexpectedly. ";
            break;
          }
          case MFTEnums.AlertFilter_FilterTypes.eAlertOnOfflinePaths:
          {
            functionReturnValue = "An alert is sent if a path is offline for more than a specified number of minutes. (Zero = every occurrence.) ";
            break;
          }
          case MFTEnums.AlertFilter_FilterTypes.eAlertOnScheduleErrors:
          {
            functionReturnValue = "An alert is sent if a Scheduled execution time is missed or a Schedule is terminated due to a Termination Time. ";
            break;
          }
          case MFTEnums.AlertFilter_FilterTypes.eAlertOnConflicts:
          {
            functionReturnValue = "An alert is sent if a file is changed in multiple locations and the condition must be manually resolved. ";
            break;
          }
          case MFTEnums.AlertFilter_FilterTypes.eAlertOnUnlicensed:
          {
            functionReturnValue = "An alert is sent if an unlicensed machine or product is accessed. ";
            break;
          }
          case MFTEnums.AlertFilter_FilterTypes.eAlertOnMachineErrors:
          {
            functionReturnValue = "An alert is sent if a machine's identity failed verification. This could be an attempt at unauthorized access. ";
            break;
          }
          case MFTEnums.AlertFilter_FilterTypes.eAlertOnLoginErrors:
          {
            functionReturnValue = "An alert is sent if an agent or UNC path login fails. This could be an attempt at unauthorized access. ";
            break;
          }
          case MFTEnums.AlertFilter_FilterTypes.eAlertOnWarnings:
          {
            functionReturnValue = "An alert is sent for all other warning level errors that persists after any retries. ";
            break;
          }
          case MFTEnums.AlertFilter_FilterTypes.eAlertOnExceptions:
          {
            functionReturnValue = "An alert is sent for all other exception level errors. ";
            break;
          }

          case MFTEnums.AlertFilter_FilterTypes.eAlertOnComplete:
          {
            functionReturnValue = "An alert is sent when a job, schedule, Or monitor completes Or terminates.  This is sent if the job had errors or not.";
            break;
          }

          case MFTEnums.AlertFilter_FilterTypes.eAlertOnJobDisabled:
          {
                    functionReturnValue = "An alert is sent when a Job has been disabled.";
            break;
          }

          case MFTEnums.AlertFilter_FilterTypes.eAlertOnJobEnabled:
          {
                    functionReturnValue = "An alert is sent when a Job has been enabled.";
            break;
          }

          case MFTEnums.AlertFilter_FilterTypes.eAlertOnRootDisabled:
          {
                    functionReturnValue = "An alert is sent when a Root Path has been disabled.";
            break;
          }

          case MFTEnums.AlertFilter_FilterTypes.eAlertOnRootEnabled:
          {
                    functionReturnValue = "An alert is sent when a Root Path has been enabled.";
            break;
          }

          case MFTEnums.AlertFilter_FilterTypes.eAlertOnScheduleStart:
          {
                    functionReturnValue = "An alert is sent when a Schedule has started.";
            break;
          }

          case MFTEnums.AlertFilter_FilterTypes.eAlertOnJobRootChange:
          {
                    functionReturnValue = "An alert is sent when a Job or a Root Path is added or altered.";
            break;
          }

          case MFTEnums.AlertFilter_FilterTypes.eAlertOnJobRootDelete:
          {
                    functionReturnValue = "An alert is sent when a Job or a Root Path is deleted.";
            break;
          }

          case MFTEnums.AlertFilter_FilterTypes.eAlertOnRestoreCompleted:
          {
                    functionReturnValue = "An alert is sent when a file or folder restore operation completes.";
            break;
          }
            default:
          {
            functionReturnValue = "";
            break;
          }
        }
        // if this is not a default alert filter set, then append the description of the default alert filter to end of the description.
        if (m_AlertFilterEntity.RuleSetId != System.Guid.Empty)
        {
          LoadDefaultAlertFilters(m_AlertDfnId);
          AlertFilterObject af = null;
          if (m_SystemAlertFilters.TryGetValue(m_AlertFilterType, out af))

          {
            string sDescr = "No Alert";
            if (af.State == MFTEnums.AlertFilter_States.eAlertYes)
            {
              sDescr = "Alert";
              // The value is added only when the default's value is shown. For example, an offline
              // default of 15 gives "Alert, Value=15".
              if (af.AlertValueVisibility == System.Windows.Visibility.Visible)
                sDescr += string.Format(", Value={0:n0}", af.AlertFilterValue);
            }
            else if (af.State == MFTEnums.AlertFilter_States.eAlertBlock)
            {
              sDescr = "Block";
            }

            functionReturnValue += Environment.NewLine;
                    functionReturnValue += string.Format("System Default: {0}", sDescr);
          }
        }
        return functionReturnValue;
      }
    }


    /// <summary>
    /// Gets the AlertDefinitions (not AlertDefns) on this connection - the definition of an alert that may trigger a filter.
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    /// <remarks></remarks>
    public List<AlertDefn> AlertDefinitions
    {
      get
      {
        using (MFTEntitiesWrapper EntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
        {
          // Each read runs a new untracked query ordered by name and stores it in
          // m_AlertDefinitions, so the cached list is only the last result.
          m_AlertDefinitions = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.MFTEntities.AlertDefns.AsNoTracking().OrderBy(a => a.AlertName).ToList(), "m_AlertDefinitions");
        }

        return m_AlertDefinitions;
      }
    }

    #endregion

    #region "Methods"

    /// <summary>
    /// This method controls the visibility of the alert value.
    /// </summary>
    /// <remarks></remarks>
    private void SetValueVisibility()
    {
      try
      {
        // eAlertNo always hides the value. Otherwise only eAlertOnOfflinePaths shows it (minutes
        // offline; 0 means every time it happens).
        if (m_State == MFTEnums.AlertFilter_States.eAlertNo)
        {
          AlertValueVisibility = Visibility.Collapsed;
        }
          // There is only one filter type that allows a parameter, eAlertOnOfflinePaths.
        else if (m_AlertFilterType == MFTEnums.AlertFilter_FilterTypes.eAlertOnOfflinePaths)
        {
          AlertValueVisibility = Visibility.Visible;
        }
        else
        {
          AlertValueVisibility = Visibility.Collapsed;
        }
      }
      catch (Exception ex)
      {
                Globals.g_WPFThemes.DebugNotify(ex, null);
      }
    }

    /// <summary>
    /// Appends AlertFilter changes to database
    /// </summary>
    /// <remarks></remarks>
    public override void ApplyUpdates(MFTDbHubLib.MftEntities PassedContext = null)
    {
      int hEnter = 0;
      RuleSet ruleSet = null;
      MFTEntitiesWrapper w = null;
      var EntitiesContext = PassedContext;

      try
      {
        hEnter = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".ApplyUpdates", SPIBase.EnterExitTraceLevels.eVerbose);

        if (HasErrors)
        {
                    Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before saving changes: " + Environment.NewLine + "{0}", Error));
          RaisePropChngOnChangedPropertyErrors();
          return;
        }

        // A new filter that is left at no alert is not saved.
        if (m_IsNewObj && this.State == MFTEnums.AlertFilter_States.eAlertNo)
          return;

        if (EntitiesContext == null)
        {
          w = Globals.g_cMFTDb.CreateMftEntitiesWrapper();
          EntitiesContext = w.MFTEntities;
        }

        // A new entity is added and an existing one is attached. The entity was loaded without
        // tracking or built in memory, so the context has to be told about it before it can be
        // removed or changed.
        if (m_IsNewObj)
        {
          EntitiesContext.AlertFilters.Add(m_AlertFilterEntity);
        }
        else
        {
          EntitiesContext.AlertFilters.Attach(m_AlertFilterEntity);
        }

        // no alert is applied by just removing the alert filter.
        if (!m_IsNewObj && this.State == MFTEnums.AlertFilter_States.eAlertNo)
        {
          // With a context that was passed in, this removal is not saved here. It is saved only
          // when the caller saves that context.
          EntitiesContext.AlertFilters.Remove(m_AlertFilterEntity);
          if (PassedContext == null)
          {
            Globals.g_cMFTDb.SaveChanges(EntitiesContext);
            ruleSet = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.RuleSets.AsNoTracking().Where(r => r.RuleSetId == m_ParentRuleSetId).FirstOrDefault(), "ParentRuleSet");
            if (ruleSet != null && ruleSet.IsEnabled)
              Globals.SendDbUpdateToHub(new MFTDBUpdate()
              {
                ChangeId = Guid.NewGuid(),
                ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet,
                Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                KeyGUID = m_ParentRuleSetId
              });
          }
          m_IsNewObj = true;
          m_ChangedHash.Clear();
          ClearPropertyErrors();
          SetOriginalValues();
        }
        else
        {
          // Only the properties recorded in m_ChangedHash are copied to the entity, so fields that
          // were not edited keep their stored values.
          foreach (string propName in m_ChangedHash.Keys.Cast<string>())
          {
            switch (propName)
            {
              case "AlertDfnId":
                m_AlertFilterEntity.AlertDefnId = m_AlertDfnId;
                break;
              case "AlertFilterType":
                m_AlertFilterEntity.FilterType = (short)m_AlertFilterType;
                break;
              case "AlertFilterValue":
                m_AlertFilterEntity.FilterValue = m_AlertFilterValue;
                break;
              case "State":
                // Only bit 1 of Flags holds the alert state, so it is cleared and then set again
                // only for Block. Any other bits in Flags are left as they were.
                m_AlertFilterEntity.Flags &= ~1;
                if (m_State == MFTEnums.AlertFilter_States.eAlertBlock)
                  m_AlertFilterEntity.Flags |= 1;
                break;
            }
          }

          m_AlertFilterEntity.AlterDate = System.DateTime.UtcNow;
          m_AlertFilterEntity.AlterUser = SPIBaseW.UserAndMachineNames;
          m_AlertFilterEntity.AlterHubId = Globals.g_DBHubId;

          // Save Changes
          Globals.g_cMFTDb.SaveChanges(EntitiesContext);
          // The parent rule set is read again so the hub is told only about enabled rule sets.
          // ruleSet is used without a null check, so the rule set row must exist.
          ruleSet = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.RuleSets.AsNoTracking().Where(r => r.RuleSetId == m_ParentRuleSetId).FirstOrDefault(), "ParentRuleSet");
          // The hub is notified only when this method owns the context. A caller that passes one
          // is expected to send the update itself.
          if (PassedContext == null && ruleSet.IsEnabled)
            Globals.SendDbUpdateToHub(new MFTDBUpdate()
            {
              ChangeId = Guid.NewGuid(),
              ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet,
              Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
              KeyGUID = m_ParentRuleSetId
            });
          m_IsNewObj = false;
          m_ChangedHash.Clear();
          ClearPropertyErrors();
          SetOriginalValues();
        }

        // The tree node display is refreshed on both paths, delete and save, because the node text
        // may change.
        Globals.g_MFTDesktopRoots.UpdateTreeNodeDisplay(MFTTreeNode.MFTNodeType.AlertFilter);
      }
      catch (Exception ex)
      {
                Globals.g_WPFThemes.DebugNotify(ex, null);
        throw;
      }
      finally
      {
        // The wrapper is disposed only when this method created it. A context that was passed in
        // belongs to the caller.
        if (w != null)
        {
          w.Dispose();
          w = null;
        }
        // RaiseHasChanges runs in finally, so listeners are refreshed even when the save throws.
        // The exception is still rethrown to the caller.
        RaiseHasChanges();
        SPIBaseSource.cSPI.SPIExit(hEnter);
      }
    }

    /// <summary>
    /// Discards AlertFilow changes
    /// </summary>
    /// <remarks></remarks>
    public override void CancelUpdates()
    {
      try
      {
        // If the Job is a New Job then send back to New State so that ApplyChanges to save it and the Wizard to run
        if (m_IsNewObj)
        {
          // This sets the field directly, with no change event, before SetOriginalValues reloads
          // State. For a new object that reload gives eAlertNo anyway.
          m_State = MFTEnums.AlertFilter_States.eAlertNo;
        }

        m_ChangedHash.Clear();
        ClearPropertyErrors();
        SetOriginalValues(false, true);
        RaiseHasChanges();
        // this resets the error stuff
        OnPropertyChanged("HasErrors", true);
      }
      catch (Exception ex)
      {
                Globals.g_WPFThemes.DebugNotify(ex, null);
      }
    }

    /// <summary>
    /// Runs the Wizard to create a new Alert Filter
    /// </summary>
    /// <returns>Returns true if Wizard was not cancelled</returns>
    /// <remarks></remarks>
    public override bool CreateWithWizard(MFTObject.WizardOptionFlags WizardOptions = 0)
    {
      bool functionReturnValue = false;

      int hEnter = 0;

      functionReturnValue = false;
      try
      {
        hEnter = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".CreateWithWizard", SPIBase.EnterExitTraceLevels.eVerbose);

        AsWizard = true;

        // Establish a valid datacontext so that binding of the Wizard page can occur.
        // The CreateWithWizard method sets several properties which bind ot controls, the SetUIProperties
        // method sets the UIPropertiesCollection to collection of Wizard Pages
        this.SetUIProperties();   // This must occur before the CreateNewAlertFilter, otherwise property in Wizard will not be bound.
        this.CreateNewAlertFilter();
        this.SetOriginalValues();

        BindingObject = this;

        WizardNavigation WizNav = new WizardNavigation();
        WizNav.NextOperation = WizardNavigation.Direction.Start;
                WizardFormTitle = "Create Alert Filter";
        m_WizardWindow = new WizardWindow(ref WizNav, this);
                m_WizardWindow.Owner = Globals.g_MainWindow;
        if (m_WizardWindow.ShowDialog() == true)
        {
          // Apply the Changes to the Database
          if ((WizardOptions & MFTObject.WizardOptionFlags.IsNested) == 0)
          {
            this.ApplyUpdates();
                        Globals.g_MFTDesktopRoots.AddDesktopTreeNode(this, MFTTreeNode.MFTNodeType.AlertFilter);
          }

          functionReturnValue = true;
        }
      }
      catch (Exception ex)
      {
                Globals.g_WPFThemes.DebugNotify(ex, null);
      }
      finally
      {
        if ((WizardOptions & MFTObject.WizardOptionFlags.IsNested) == 0)
        {
          AsWizard = false;
          SetUIProperties();
        }
        m_WizardWindow = null;
        SPIBaseSource.cSPI.SPIExit(hEnter);
      }

      return functionReturnValue;
    }

    /// <summary>
    /// Deletes Alert Filter from Database
    /// </summary>
    /// <returns></returns>
    /// <remarks>Returns true if the alert filter was deleted</remarks>
    public override bool DeleteItem(MFTDbHubLib.MftEntities PassedContext = null)
    {
      bool functionReturnValue = false;
      int hEnter = 0;
      RuleSet ruleSet = null;
      MFTEntitiesWrapper w = null;

      functionReturnValue = false;
      try
      {
        hEnter = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".DeleteItem", SPIBase.EnterExitTraceLevels.eVerbose);

        // A new object isn't saved yet so just return
        if (m_IsNewObj)
          return functionReturnValue;

        // Verify Confirmation to remove Alert Definition
        if (PassedContext == null && Globals.g_WPFThemes.DisplayConfirm(string.Format("Are you sure you want to delete this Alert Filter?")) == false)
          return functionReturnValue;

        var EntitiesContext = PassedContext;
        if (EntitiesContext == null)
        {
          w = Globals.g_cMFTDb.CreateMftEntitiesWrapper();
          EntitiesContext = w.MFTEntities;
        }

        // The rule set is read before the remove so the hub can be told afterwards. If the rule
        // set is missing, the filter is still deleted and no notification is sent.
        ruleSet = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.RuleSets.AsNoTracking().Where(r => r.RuleSetId == m_ParentRuleSetId).FirstOrDefault(), "RuleSetItem");
        EntitiesContext.AlertFilters.Attach(m_AlertFilterEntity);
        EntitiesContext.AlertFilters.Remove(m_AlertFilterEntity);
        // With a context that was passed in, nothing is saved or sent here, and true is returned
        // even though the delete is still pending in the caller's context.
        if (PassedContext == null)
        {
          Globals.g_cMFTDb.SaveChanges(EntitiesContext);
          if (!(ruleSet == null))
          {
            if (ruleSet.IsEnabled)
              Globals.SendDbUpdateToHub(new MFTDBUpdate()
              {
                ChangeId = Guid.NewGuid(),
                ChangeType = MFTDBUpdate.MFTDBUpdate_Types.RuleSet,
                Flags = MFTDBUpdate.MFTDBUpdate_Flags.None,
                KeyGUID = ruleSet.RuleSetId
              });
          }
        }

        // Mark this object as having been deleted
        functionReturnValue = true;
      }
      catch (Exception ex)
      {
                Globals.g_WPFThemes.DebugNotify(ex, null);
      }
      finally
      {
        if (w != null)
        {
          w.Dispose();
          w = null;
        }
        SPIBaseSource.cSPI.SPIExit(hEnter);
      }

      return functionReturnValue;
    }

    /// <summary>
    /// This property returns the name of the AlertFilter
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    public override string ObjectName
    {
      get { return AlertDefinitionName; }
      // The setter ignores every value, because the name always comes from the alert definition.
      set
      {
        // don't allow name to be changed for Rule Sets
      }
    }

    /// <summary>
    /// This property returns the Object Type Name of AlertFilter
    /// </summary>
    /// <value></value>
    /// <returns></returns>
    public override string ObjectTypeName
    {
      get { return "Alert Filter"; }
    }

    /// <summary>
    /// Runs the Wizard to create a new AlertFilter
    /// </summary>
    /// <param name="WizNav"></param>
    /// <returns></returns>
    /// <remarks></remarks>
    public override PropTabItem RunWizard(ref WizardNavigation WizNav)
    {
      PropTabItem functionReturnValue = null;

      int hEnter = 0;

      functionReturnValue = null;
      try
      {
        hEnter = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".RunWizard", SPIBase.EnterExitTraceLevels.eVerbose);

        WizNav.HasErrors = false;

        switch (WizNav.NextOperation)
        {
          case WizardNavigation.Direction.Start:
            WizPropertyIdx = 0;
            // The wizard stops at Start when no alert definitions exist. AlertDefinitions queries
            // the database every time it is read.
            if (this.AlertDefinitions.Count == 0)
            {
                            Globals.g_WPFThemes.DisplayAlert("You must define one or more Alert Profiles before creating an Alert Filter.");
              return functionReturnValue;
            }
            break;
          case WizardNavigation.Direction.GoToNext:
            // Perform validate by tab type
            this.ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);

            // All the cases that are eliminated result because you can't
            // page back and this is a start up condition.
            if (WizPropertyIdx == -1)
            {
              throw new System.ArgumentException("Must first Start wizard navigation", "NextOperation");
            }
            // If user tried to page next and we have errors, display message to user and leave without
            // changing the page we're on.
            if (HasErrors)
            {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error), m_WizardWindow);
              WizNav.HasErrors = true;
              RaisePropChngOnChangedPropertyErrors();
              return functionReturnValue;
            }

            // If the step goes past the last page, it is undone before throwing, so WizPropertyIdx
            // stays on a valid page.
            WizPropertyIdx += 1;
            if (WizPropertyIdx >= UIPropertyControls.Count)
            {
              WizPropertyIdx -= 1;
              throw new System.ArgumentException("Already at end of wizard navigation", "NextOperation");
            }
            break;
          case WizardNavigation.Direction.GoToPrevious:
            if (WizPropertyIdx == -1)
            {
              throw new System.ArgumentException("Must first Start wizard navigation", "NextOperation");
            }
            if (WizPropertyIdx == 0)
            {
              throw new System.ArgumentException("Already at beginning of wizard navigation", "NextOperation");
            }
            WizPropertyIdx -= 1;
            break;
          case WizardNavigation.Direction.Cancel:
            // Cancel resets the index to -1 and empties the pages, so the next Next or Previous
            // throws until Start is run again.
            WizPropertyIdx = -1;
            UIPropertyControls.Clear();
            return functionReturnValue;
          case WizardNavigation.Direction.Finish:
            this.ValidateByTab(UIPropertyControls[WizPropertyIdx].TabType);
            if (HasErrors)
            {
                            Globals.g_WPFThemes.DisplayAlert(string.Format("Following errors must be fixed before proceeding: " + Environment.NewLine + "{0}", Error), m_WizardWindow);
              WizNav.HasErrors = true;
              return functionReturnValue;
            }
            // Finish validates only the current page and then resets the index. Saving is left to
            // CreateWithWizard once the dialog returns true.
            WizPropertyIdx = -1;
            return functionReturnValue;
          default:
            throw new System.ArgumentException("Invalid NextOperation passed.");
        }

        // There is only one page in UIPropertyControls, so after Start both HasNext and
        // HasPrevious come out false.
        WizNav.HasNext = WizPropertyIdx < (UIPropertyControls.Count - 1);
        WizNav.HasPrevious = WizPropertyIdx != 0;

        switch (UIPropertyControls[WizPropertyIdx].TabType)
        {
          case PropTabItem.UIPropertyTabs.Security:
            break;
          case PropTabItem.UIPropertyTabs.AlertFilter:
            WizardHeader = "Set filter type and value";
            break;
        }

        functionReturnValue = UIPropertyControls[WizPropertyIdx];
      }
      catch (Exception ex)
      {
                Globals.g_WPFThemes.DebugNotify(ex, null);
        throw;
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit(hEnter);
      }
      return functionReturnValue;
    }

    /// <summary>
    /// Used by data binding to detect when Entity properties have changed that need to be
    /// transferred to the Entity.
    /// </summary>
    /// <param name="IsNewItem">True indicates used to clear changes when ending new item edits</param>
    /// <remarks></remarks>
    protected override void SetOriginalValues(bool IsNewItem = false, bool RaiseChangeEvents = false)
    {
      int hEnter = 0;

      try
      {
        hEnter = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".SetOriginalValues", SPIBase.EnterExitTraceLevels.eVerbose);
        m_ChangedHash.Clear();
        m_OriginalHash.Clear();
        this.ClearPropertyErrors();

        // Every field is reloaded from the entity, so any pending edit is overwritten; the
        // property errors are cleared first so that reloaded values do not keep stale errors.
        this.m_AlertDfnId = m_AlertFilterEntity.AlertDefnId;
        CacheOriginalPropertyValue("AlertDfnId", RaiseChangeEvents);

        m_AlertFilterType = (MFTEnums.AlertFilter_FilterTypes)m_AlertFilterEntity.FilterType;
        CacheOriginalPropertyValue("AlertFilterType", RaiseChangeEvents);

        m_AlertFilterValue = m_AlertFilterEntity.FilterValue;
        CacheOriginalPropertyValue("AlertFilterValue", RaiseChangeEvents);

        // State is not a stored column. It is worked out from the entity: a new object is always
        // eAlertNo, and a saved one is eAlertYes or, when bit 1 of Flags is set, eAlertBlock.
        m_State = MFTEnums.AlertFilter_States.eAlertNo;
        if (!m_IsNewObj)
        {
          // only two alert states are recorded, unless this is the default alert set, then three can be specified.
          if ((m_AlertFilterEntity.Flags & 1) == 1)
            m_State = MFTEnums.AlertFilter_States.eAlertBlock;
          else
            m_State = MFTEnums.AlertFilter_States.eAlertYes;
        }


        // The original State is cached before the block check below, so moving a new default to
        // Block counts as a change that ApplyUpdates will save.
        CacheOriginalPropertyValue("State", RaiseChangeEvents);

        // set to block if this is a default filter.
        if (m_IsNewObj && (m_AlertFilterEntity.Flags & 1) == 1)
          this.State = MFTEnums.AlertFilter_States.eAlertBlock;
      }
      catch (Exception ex)
      {
                Globals.g_WPFThemes.DebugNotify(ex, null);
        throw;
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit(hEnter);
      }
    }


    /// <summary>
    /// This method is called to setup the custom User Interface properties (Form Tabs and docked windows)
    /// </summary>
    /// <remarks></remarks>
    protected override void SetUIProperties()
    {
      try
      {
        UIPropertyControls.Clear();
        // The name ucSecurity aside, this adds the AlertFilter tab. The list is cleared first so
        // repeated calls do not add more tabs.
        PropTabItem ucSecurity = new PropTabItem(PropTabItem.UIPropertyTabs.AlertFilter);
        ucSecurity.IsSelected = true;
        ucSecurity.MFTObject = this;
        UIPropertyControls.Add(ucSecurity);

      }
      catch (Exception ex)
      {
                Globals.g_WPFThemes.DebugNotify(ex, null);
        throw;
      }
    }
    #endregion

    #region "Private methods"

    /// <summary>
    /// Retrieves an alert filter from the db if NewEntity is null, else uses the NewEntity parameter.
    /// </summary>
    /// <param name="NewEntity">Entity to use as the alert filter</param>
    /// <remarks></remarks>
    public void RefreshAlertFilterEntity(AlertFilter NewEntity = null)
    {
      // refresh to get the current entity.
      if (NewEntity != null)
      {
        m_AlertFilterEntity = NewEntity;
      }
      else
      {
        // The id is copied into a local before the query so the lambda does not read the entity
        // that is about to be replaced. If no row is found, the entity becomes null and
        // RefreshAlertFilter does nothing.
        Guid currentFilterId = AlertFilterId;
        using (MFTEntitiesWrapper EntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
        {
          m_AlertFilterEntity = EntityHelper.ExecuteLinqQuery(() => EntitiesContext.MFTEntities.AlertFilters.AsNoTracking().Where(af => af.AlertFilterId == currentFilterId).FirstOrDefault(), "m_AlertFilterEntity");
        }
      }

      // The reload raises change events so bound controls pick up the entity's values. The cached
      // alert definitions are also cleared and announced.
      RefreshAlertFilter(true);
    }

    /// <summary>
    /// Refreshes the alert filter in response to something changing.
    /// </summary>
    /// <param name="RaiseChangeEvents"></param>
    /// <remarks></remarks>
    private void RefreshAlertFilter(bool RaiseChangeEvents = false)
    {
      if (m_AlertFilterEntity != null)
      {
        this.SetOriginalValues(false, RaiseChangeEvents);
        m_AlertDefinitions.Clear();
        OnPropertyChanged("AlertDefinitions", true);
      }
    }

    /// <summary>
    /// Creates a new alert filter in preperation of adding a new alert filter.
    /// </summary>
    /// <remarks></remarks>
    private void CreateNewAlertFilter()
    {
      try
      {
        m_AlertFilterEntity = new AlertFilter();

        m_AlertFilterEntity.AlertDefnId = m_AlertDfnId;
        // A new id is made for every new entity. Nothing is written until ApplyUpdates adds the
        // entity.
        m_AlertFilterEntity.AlertFilterId = System.Guid.NewGuid();
        m_AlertFilterEntity.FilterType = (short)m_AlertFilterType;
        m_AlertFilterEntity.FilterValue = 0;
        m_AlertFilterEntity.Flags = 0;
        m_AlertFilterEntity.RuleSetId = m_ParentRuleSetId;
      }
      catch (Exception ex)
      {
                Globals.g_WPFThemes.DebugNotify(ex, null);
        throw;
      }
    }

    /// <summary>
    /// This method is called to Validate the AlertFilter.
    /// </summary>
    /// <remarks></remarks>
    private void ValidateByTab(PropTabItem.UIPropertyTabs TabType)
    {

    }
#endregion

    // Sets the ImageName property for the specific object
    internal override void SetObjectImageName()
    {
      ObjectImageName = "AlertFilterIcon";
    }

    /// <summary>
    /// Loads the default alert filters for the master rule set for eventual comparison against the new alert filter.
    /// </summary>
    /// <param name="AlertDefnId"></param>
    /// <remarks></remarks>
    private void LoadDefaultAlertFilters(System.Guid AlertDefnId)
    {
      // attempt to save some time by not spinning up the alert filters every time.
      if (AlertDefnId == m_DefaultAlertDfnId)
        return;
      int hEnter = 0;

      try
      {
        hEnter = SPIBaseSource.cSPI.SPIEnter(ModuleName + ".LoadDefaultAlertFilters", SPIBase.EnterExitTraceLevels.eVerbose);

        // The cache is cleared and its key is set before the query runs. If the query fails, the
        // exception is caught below, and the key stays set on a partly filled dictionary.
        m_SystemAlertFilters.Clear();

        m_DefaultAlertDfnId = AlertDefnId;
        using (MFTEntitiesWrapper EntitiesContext = Globals.g_cMFTDb.CreateMftEntitiesWrapper())
        {
          foreach (AlertFilter af in EntityHelper.ExecuteLinqQuery(() => EntitiesContext.MFTEntities.AlertFilters.AsNoTracking().Where(ee => ee.AlertDefnId == AlertDefnId && ee.RuleSetId == System.Guid.Empty).OrderBy(ee => ee.FilterType).ToList(), "SysAlertFilters"))
          {
            // Defaults are keyed by filter type. Two master rows with the same type would make Add
            // throw, and that failure ends up in the catch.
            m_SystemAlertFilters.Add((MFTEnums.AlertFilter_FilterTypes)af.FilterType, new AlertFilterObject(af, this as MFTObject));
          }

          // Every type from eAlertOnFailedJobs to eAlertOnRestoreCompleted that has no master row
          // gets a new in-memory object. That object reads as eAlertNo, so the description shows
          // "No Alert". This relies on those enum values being contiguous.
          for (MFTEnums.AlertFilter_FilterTypes filter = MFTEnums.AlertFilter_FilterTypes.eAlertOnFailedJobs; filter <= MFTEnums.AlertFilter_FilterTypes.eAlertOnRestoreCompleted; filter++)
          {
            if (!m_SystemAlertFilters.ContainsKey(filter))
              m_SystemAlertFilters.Add(filter, new AlertFilterObject(filter, m_DefaultAlertDfnId, m_ParentRuleSetId, this as MFTObject));
          }
        }
      }
      catch (Exception ex)
      {
                Globals.g_WPFThemes.DebugNotify(ex, null);
      }
      finally
      {
        SPIBaseSource.cSPI.SPIExit(hEnter);
      }
    }

  }
}
