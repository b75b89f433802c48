/*
 * Builds SQL connection info from layered settings. The database section is read first at the
 * shared root and then under the database type converted by ToCamelCase, and the later layer is
 * merged over the earlier one. Dictionary sections are deep-merged through JSON objects, and other
 * values are replaced. The merged section becomes a ConnectionSettingsDto, whose pool limits turn
 * into an SqlConnectionPoolInfo labelled with the last root that held a value.
 */
using System;
using System.Collections.Generic;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Newtonsoft.Json.Linq;
using Shared.Storage.DocumentDb.Sql;

namespace Shared.Storage.Databases.Sql
{
	public static class SqlGlobalAppSettingsSnapshotExtensions
	{
		public static SqlConnectionInfo GetConnectionInfo(
			this IGlobalAppSettingsSnapshot appSettingsSnapshot,
			string databaseType
		)
		{
			var databaseSettings =
				appSettingsSnapshot.GetDatabaseSettingOrDefault<ConnectionSettingsDto>(
					databaseType
				);

			string connectionString = databaseSettings.Value?.ConnectionString;
			// The password comes from one fixed key and is not layered by database type.
			string impersonatePassword = appSettingsSnapshot.Get<string>(
				"database.passwordu"
			);

			// Pool info exists only when the merged settings contain a ConnectionPool section. The
			// shared root "" is reported as "(root)", and seconds become TimeSpan values, so an
			// idle time of 300 gives 5 minutes. MinConnections is not passed on.
			var connectionPoolInfo = databaseSettings.Value?.ConnectionPool != null
				? new SqlConnectionPoolInfo(
					string.IsNullOrEmpty(databaseSettings.Root)
						? "(root)"
						: databaseSettings.Root,
					databaseSettings.Value.ConnectionPool.MaxConnections,
					databaseSettings.Value.ConnectionPool.MaxConnectionIdleTime.HasValue
						? TimeSpan.FromSeconds(databaseSettings.Value.ConnectionPool.MaxConnectionIdleTime.Value)
						: (TimeSpan?)null,
					databaseSettings.Value.ConnectionPool.MaxConnectionAge.HasValue
						? TimeSpan.FromSeconds(databaseSettings.Value.ConnectionPool.MaxConnectionAge.Value)
						: (TimeSpan?)null
				)
				: null;

			return new SqlConnectionInfo(
				connectionString,
				impersonatePassword,
				connectionPoolInfo
			);
		}

		public static string GetDatabaseSetting(
			this IGlobalAppSettingsSnapshot appSettingsSnapshot, string databaseType, string settingName
		) =>
			appSettingsSnapshot.GetDatabaseSettingOrDefault<string>(databaseType, settingName).Value;

		private static (string Root, T Value) GetDatabaseSettingOrDefault<T>(
			this IGlobalAppSettingsSnapshot appSettingsSnapshot,
			string databaseType, string settingName = null
		)
			where T : class
		{
			string settingRoot = null;
			object value = null;

			// Joins root, "database" and the optional setting name, then trims dots: root "" with
			// no name gives "database", and root "abc" with name "x" gives "abc.database.x".
			string GetSettingName(string root) =>
				(root + ".database." + settingName).Trim('.');

			IEnumerable<string> EnumerateRoots()
			{
				yield return "";

				if (databaseType != null)
					yield return databaseType.ToCamelCase();
			}

			// Roots are visited shared-first, so the type-specific section overrides the shared
			// one. settingRoot ends as the last root with a value, and it stays null if neither
			// root has one.
			foreach (string root in EnumerateRoots())
			{
				object otherValue = appSettingsSnapshot.Get(GetSettingName(root));
				if (otherValue == null)
					continue;

				settingRoot = root;
				value = value == null ? otherValue : Merge(value, otherValue);
			}

			return (settingRoot, value.To<T>());
		}

		/// <summary>
		/// Two dictionary sections are merged as JObjects, where keys from the later section
		/// override earlier ones and nested objects merge recursively. For any other pair, the
		/// later value wins unless it is null.
		/// </summary>
		private static object Merge(object value, object mergeWith)
		{
			if (value is IDictionary<string, object> leftDict
			    && mergeWith is IDictionary<string, object> rightDict)
			{
				JObject left = JObject.FromObject(leftDict);
				JObject right = JObject.FromObject(rightDict);

				// Replace makes an array in the later section replace the earlier array whole, so
				// [1,2,3] merged with [4] gives [4].
				left.Merge(right, new JsonMergeSettings() { MergeArrayHandling = MergeArrayHandling.Replace });

				return left;
			}

			return mergeWith ?? value;
		}
	}
}
