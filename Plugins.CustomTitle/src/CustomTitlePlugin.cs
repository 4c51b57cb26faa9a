/*
 * Keeps a local rules file and a companion file in the data directory in step with the bundled
 * default text, and drives a jump-list retriever from a boolean app setting. The constructor first
 * writes the default text to the local rules file if none exists, then applies the current setting
 * and reconciles the companion file, and finally subscribes so later setting changes are
 * re-applied. File errors are logged rather than thrown. Dispose ends the subscription and
 * disposes the title retriever.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Finkit.ManicTime.Shared;
using Finkit.ManicTime.Shared.AppSettings;
using Finkit.ManicTime.Shared.Logging;
using Finkit.ManicTime.Shared.Plugins;

namespace Plugins.CustomTitle
{
	[Plugin]
	public class CustomTitlePlugin : IDisposable
	{
		private readonly CustomTitleRetreiver customTitleRetreiver;
		private readonly JumpListRecentFileRetriever jumpListRecentFileRetriever;
		private readonly IDisposable settingsSubscription;

		public CustomTitlePlugin(
			GlobalAppSettings appSettings,
			JumpListRecentFileRetriever jumpListRecentFileRetriever,
			CustomTitleRetreiver customTitleRetreiver)
		{
			this.jumpListRecentFileRetriever = jumpListRecentFileRetriever;
			this.customTitleRetreiver = customTitleRetreiver;

			// This runs before the companion sync, so a local file created here holds the default
			// text, and a companion file with other content then replaces it.
			SyncResourceToCompanionIfChanged(customTitleRetreiver.GetLocalRulesFilePath());
			var snapshot = appSettings.GetSnapshot();
			ApplyJumpListSetting(snapshot);

			var companionFile = Path.Combine(snapshot.DataDir(), StringTable.LookupString(21790));
			SyncCompanionFileOnPluginDataChanges(companionFile, customTitleRetreiver.GetLocalRulesFilePath());

			this.settingsSubscription = appSettings.SafeSubscribe(ApplyJumpListSetting);
		}

		private void ApplyJumpListSetting(IGlobalAppSettingsSnapshot snapshot)
		{
			// An absent setting yields null, which becomes false and disables the retriever.
			var newValue = snapshot.Get<bool?>(StringTable.LookupString(21729));
			jumpListRecentFileRetriever.SetIsEnabled(newValue.GetValueOrDefault());
		}

		private void SyncCompanionFileOnPluginDataChanges(string companionFile, string localFileName)
		{
			try
			{
				if (!File.Exists(companionFile))
					return;

				if (File.ReadAllText(companionFile) == Resource.LocalizedText)
					File.Delete(companionFile);
				else if (File.Exists(localFileName))
				{
					// A local file whose text differs from the default is kept, and the companion
					// file stays where it is.
					if (File.ReadAllText(localFileName) == Resource.LocalizedText)
					{
						File.Delete(localFileName);
						File.Move(companionFile, localFileName);
					}
				}
				else
				{
					CreateDataDir(localFileName);
					File.Move(companionFile, localFileName);
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}

		private void SyncResourceToCompanionIfChanged(string localFileName)
		{
			try
			{
				if (File.Exists(localFileName))
					return;

				CreateDataDir(localFileName);
				File.WriteAllText(localFileName, Resource.LocalizedText);
				ApplicationLog.WriteInfo(StringTable.LookupString(22280), localFileName);
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}

		private static void CreateDataDir(string localFileName)
		{
			var dir = Path.GetDirectoryName(localFileName);
			if (dir != null)
				if (Directory.Exists(dir) == false)
					Directory.CreateDirectory(dir);
		}

		public void Dispose()
		{
			this.settingsSubscription.Dispose();
			this.customTitleRetreiver.Dispose();
		}
	}
}
