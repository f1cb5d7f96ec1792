using System;
using System.Collections.Generic;
using System.IO;
using DataMigration.OSSettings;
using DataMigration.Utilities;
using MigrationTool.Transfer.Core;
using MPowerPlan.PowerPlan;
using Utilities;

namespace MPowerPlan
{
    /// <summary>
    /// The power-plan module: captures the active scheme's name, id, display brightness,
    /// display-off and sleep times into powerplan.xml; apply finds that scheme (by id, then by
    /// name) or creates it from the active one, writes the values and makes it active.
    /// </summary>
    public class MPowerPlan : MTemplate
    {
        public const string MODULE_XML_NAME = "powerplan.xml";
        private const string ModuleId = "MPowerPlan";
        private const string ModuleName = "PowerPlan";

        public override event _IMigrationManagerAdapterEvents_AESCBCDecryptEventHandler OnAESCBCDecrypt;
        public override event _IMigrationManagerAdapterEvents_AESCBCEncryptEventHandler OnAESCBCEncrypt;
        public override event _IMigrationManagerAdapterEvents_OnProgressEventHandler OnProgress;
        public override event _IMigrationManagerAdapterEvents_OnStatusEventHandler OnStatus;

        public override string GetModuleID()
        {
            return ModuleId;
        }

        public override MigrationType GetSettingType()
        {
            return MigrationType.PowerPlan;
        }

        public override void Capture(string savePath)
        {
            try
            {
                OnStatus?.Invoke(ModuleId, MigrationStatus.STATUS_RUNNING, 0, null, 0);
                PowerPlanManager manager = PowerPlanManager.Instance;
                var settings = new Dictionary<string, string>
                {
                    { "name", manager.GetActivePowerPlanName() },
                    { "guid", manager.GetActiveSchemeGuid().ToString() },
                    { "brightnessAC", manager.ReadActivePowerPlanBrightnessAC().ToString() },
                    { "brightnessDC", manager.ReadActivePowerPlanBrightnessDC().ToString() },
                    { "displayOffAC", manager.ReadActiveDisplayPowerOffTimeAC().ToString() },
                    { "displayOffDC", manager.ReadActiveDisplayPowerOffTimeDC().ToString() },
                    { "sleepAC", manager.ReadActiveSystemS3TimeAC().ToString() },
                    { "sleepDC", manager.ReadActiveSystemS3TimeDC().ToString() },
                };
                XmlHelper.SaveSettingsIntoXmlFile(settings, ModuleId, ModuleName, Path.Combine(savePath, MODULE_XML_NAME), OnAESCBCEncrypt);
                OnProgress?.Invoke(ModuleId, 100);
                OnStatus?.Invoke(ModuleId, MigrationStatus.STATUS_COMPLETE, 0, null, 0);
            }
            catch (Exception ex)
            {
                OnStatus?.Invoke(ModuleId, MigrationStatus.STATUS_ERROR, -1, null, 0);
                LogHelper.LogError(LogHelper.Logger, "MPowerPlan capture failed: {0}", ex.Message);
            }
        }

        public override void Apply(string savePath, string configFilePath)
        {
            try
            {
                OnStatus?.Invoke(ModuleId, MigrationStatus.STATUS_RUNNING, 0, null, 0);
                if (!CoreLongPathHelper.Instance.FileExists(configFilePath))
                {
                    throw new FileNotFoundException("power plan settings not found", configFilePath);
                }
                IDictionary<string, string> settings = XmlHelper.LoadSettingsFromXmlFile(configFilePath, OnAESCBCEncrypt, OnAESCBCDecrypt);
                PowerPlanManager manager = PowerPlanManager.Instance;
                PowerScheme scheme;
                Guid guid;
                if (manager.GetPowerSchemeByGuid(new Guid(settings["guid"]), out scheme) || manager.GetPowerSchemeByFriendlyName(settings["name"], out scheme))
                {
                    guid = scheme.guid;
                }
                else
                {
                    guid = manager.CreateNewPowerScheme();
                    manager.WriteSchemeFriendlyName(guid, settings["name"]);
                }
                var values = new PowerSchemeSettings
                {
                    BrightnessAC = (uint)int.Parse(settings["brightnessAC"]),
                    BrightnessDC = (uint)int.Parse(settings["brightnessDC"]),
                    DisplayPowerOffTimeAC = uint.Parse(settings["displayOffAC"]),
                    DisplayPowerOffTimeDC = uint.Parse(settings["displayOffDC"]),
                    SystemS3TimeAC = uint.Parse(settings["sleepAC"]),
                    SystemS3TimeDC = uint.Parse(settings["sleepDC"]),
                };
                if (!manager.SetPowerSchemeSettingsByGuid(guid, values) || !manager.SetActivePowerScheme(guid))
                {
                    throw new InvalidOperationException("power scheme could not be written");
                }
                OnProgress?.Invoke(ModuleId, 100);
                OnStatus?.Invoke(ModuleId, MigrationStatus.STATUS_COMPLETE, 0, null, 0);
            }
            catch (Exception ex)
            {
                OnStatus?.Invoke(ModuleId, MigrationStatus.STATUS_ERROR, -1, null, 0);
                LogHelper.LogError(LogHelper.Logger, "MPowerPlan apply failed: {0}", ex.Message);
            }
        }
    }
}
