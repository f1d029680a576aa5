/*
 * Writes the master settings file and a user settings file as one unit. Both are staged to .tmp
 * files first; the master is swapped in, then the user file. If the user step fails after the
 * master was replaced, the earlier master bytes are put back. Temp files are removed on every
 * path.
 */
using System;
using System.IO;

namespace ShineFix {
	static class SettingsFileCommit {
		internal static void Save(string settingsPath,byte[] settingsContent,string userPath,
				Action<string> writeUserFile) {
			// The master file must already exist; its old bytes are kept for rollback.
			byte[] previous=File.ReadAllBytes(settingsPath);
			string settingsTemp=settingsPath+".tmp";
			string userTemp=userPath+".tmp";
			bool settingsReplaced=false;
			Directory.CreateDirectory(Path.GetDirectoryName(userPath));
			try {
				try {
					File.WriteAllBytes(settingsTemp,settingsContent);
					// The callback must write the user settings to the path it is given.
					writeUserFile(userTemp);
					if(!File.Exists(userTemp))
						throw new IOException("User settings staging produced no file.");
					// The master is replaced only after both temp files exist, so staging failures
					// leave it untouched.
					File.Replace(settingsTemp,settingsPath,null);
					settingsReplaced=true;
					if(File.Exists(userPath))File.Replace(userTemp,userPath,null);
					else File.Move(userTemp,userPath);
				} catch(Exception e) {
					if(settingsReplaced) {
						try {
							File.WriteAllBytes(settingsTemp,previous);
							File.Replace(settingsTemp,settingsPath,null);
						} catch(Exception restoreError) {
							// Both the commit error and the restore error are kept.
							throw new AggregateException(
								"Settings commit failed and the previous master settings could not be restored.",
								e,restoreError);
						}
					}
					throw;
				}
			} finally {
				if(File.Exists(settingsTemp))File.Delete(settingsTemp);
				if(File.Exists(userTemp))File.Delete(userTemp);
			}
		}
	}
}
