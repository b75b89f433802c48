/*
 * Maps report activities to and from database parameters and rows, deletes report data in batches,
 * and stores the common groups and common group lists of a report update. UpdateCommonGroupsAsync
 * and UpdateCommonGroupListsAsync each return a map from common key to stored id.
 * UpdateGroupCommonIds takes such a map, fills in any keys it lacks through GetCommonGroupIds, and
 * then writes the ids onto the update's groups and activities. The cache is only touched through
 * callbacks registered with the transaction, so it changes only after a successful commit.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Json;
using Oblatix.ManicTime.Shared.Profiling;
using Newtonsoft.Json;
using Shared.Storage.Databases;
using System;
using System.Collections.Generic;
using System.Data;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Shared.Storage.Reporting.ActivityReport.Sql
{
	public partial class SqlActivityReportDatabase : IActivityReportDatabase
	{
		#region Methods

		/// <summary>
		/// Builds the named parameters for writing one activity row. Each time is stored twice: the
		/// local wall-clock value, and a UTC value made by subtracting the offset. For example,
		/// 10:00 at +02:00 gives 08:00 UTC. The Other bag is stored as JSON text using
		/// JsonSettings.Default.
		/// </summary>
		private DbQueryParameter[] CreateActivityQueryParameters(int reportId, ActivityReportActivity activity)
		{
			return new[]
			{
				DbQueryParameter.Create("ReportId", reportId),
				DbQueryParameter.Create("ActivityId", activity.ActivityId),
				DbQueryParameter.Create("Name", activity.Name),
				DbQueryParameter.Create("GroupId", activity.GroupId),
				DbQueryParameter.Create("CommonGroupId", activity.CommonGroupId),
				DbQueryParameter.Create("GroupListId", activity.GroupListId),
				DbQueryParameter.Create("CommonGroupListId", activity.CommonGroupListId),
				DbQueryParameter.Create("IsActive", activity.IsActive),
				DbQueryParameter.Create("IsBillable", activity.IsBillable),
				DbQueryParameter.Create("StartLocalTime", activity.StartTime.DateTime),
				DbQueryParameter.Create("StartUtcTime", activity.StartTime.DateTime.Subtract(activity.StartTime.Offset)),
				DbQueryParameter.Create("EndLocalTime", activity.EndTime.DateTime),
				DbQueryParameter.Create("EndUtcTime", activity.EndTime.DateTime.Subtract(activity.EndTime.Offset)),
				DbQueryParameter.Create("Notes", activity.Notes),
				DbQueryParameter.Create("RelatedActivityId", activity.RelatedActivityId),
				DbQueryParameter.Create("SourceId", activity.SourceId),
				DbQueryParameter.Create("CurrentChangeSequence", activity.CurrentChangeId.Sequence),
				DbQueryParameter.Create("CurrentChangeRandomValue", activity.CurrentChangeId.RandomValue),
				DbQueryParameter.Create("Other", JsonConvert.SerializeObject(activity.Other, JsonSettings.Default))
			};
		}

		/// <summary>
		/// Runs the given SQL over and over, each run in its own transaction, until one run deletes
		/// no rows. This lets a large cleanup finish in many small commits rather than one long
		/// transaction.
		/// </summary>
		private async Task CollectGarbageAsync(int reportId, string collectGarbageSql, CancellationToken cancellationToken)
		{
			while (!cancellationToken.IsCancellationRequested)
			{
				using (var transaction = await _database.StartTransactionAsync(cancellationToken).ConfigureAwait(false))
				{
					// A cancellation that arrives while the transaction is starting is caught
					// here, before any rows are deleted.
					cancellationToken.ThrowIfCancellationRequested();

					var deletedCount = await transaction.ExecuteNonQueryAsync(
						collectGarbageSql,
						new[] { DbQueryParameter.Create("ReportId", reportId) },
						cancellationToken).ConfigureAwait(false);

					// Each batch is committed before the loop checks for more work, so rows
					// already deleted stay deleted if a later batch is cancelled.
					transaction.Commit();

					if (deletedCount == 0)
					{
						break;
					}
				}
			}

			// The loop condition exits quietly when cancellation is requested between batches, and
			// this line turns that exit into an OperationCanceledException. After a normal finish
			// with zero deleted rows, it does nothing.
			cancellationToken.ThrowIfCancellationRequested();
		}

		private ActivityReportActivityWithTimelinePublishKey CreateActivityWithTimelinePublishKey(string timelinePublishKey, object[] row)
		{
			return new ActivityReportActivityWithTimelinePublishKey
			{
				ActivityReportActivity = CreateActivity(row),
				TimelinePublishKey = timelinePublishKey
			};
		}

		/// <summary>
		/// Reads columns 1 to 18 by position and skips column 0, so the SELECT feeding it must keep
		/// this exact column order. Each time is built from a local and a UTC column pair. Other
		/// stays null when its column is null; otherwise its JSON is read back into an
		/// ExpandoObject.
		/// </summary>
		private ActivityReportActivity CreateActivity(object[] row)
		{
			return new ActivityReportActivity
			{
				ActivityId = row[1].AsInt32(),
				Name = row[2].AsString(),
				GroupId = row[3].AsNullableInt32(),
				CommonGroupId = row[4].AsNullableInt32(),
				GroupListId = row[5].AsNullableInt32(),
				CommonGroupListId = row[6].AsNullableInt32(),
				IsActive = row[7].AsNullableBoolean(),
				IsBillable = row[8].AsNullableBoolean(),
				StartTime = SharedDateTimeHelper.CreateDateTimeOffset(row[9].AsDateTime(), row[10].AsDateTime()),
				EndTime = SharedDateTimeHelper.CreateDateTimeOffset(row[11].AsDateTime(), row[12].AsDateTime()),
				Notes = row[13].AsString(),
				RelatedActivityId = row[14].AsNullableInt32(),
				SourceId = row[15].AsString(),
				CurrentChangeId = new RandomSequence(row[16].AsInt32(), row[17].AsInt32()),
				Other = row[18].IsNull() ? null : JsonConvert.DeserializeObject<ExpandoObject>(row[18].AsString())
			};
		}

		/// <summary>
		/// Column 3 is the active flag, and a null value is read as true. Each of the two times is
		/// rebuilt from a local and a UTC column pair.
		/// </summary>
		private ActivityReportActivityTime CreateActivityTime(object[] row)
		{
			return new ActivityReportActivityTime(
				row[1].AsNullableInt32(),
				row[2].AsNullableInt32(),
				row[3].AsNullableBoolean() ?? true,
				SharedDateTimeHelper.CreateDateTimeOffset(row[4].AsDateTime(), row[5].AsDateTime()),
				SharedDateTimeHelper.CreateDateTimeOffset(row[6].AsDateTime(), row[7].AsDateTime()));
		}

		/// <summary>
		/// Unlike the other readers, this passes both DateTime columns through as they are, without
		/// combining them into offsets.
		/// </summary>
		private ActiveTimeActivity CreateActiveTimeActivity(object[] row)
		{
			return new ActiveTimeActivity(
				row[1].AsString(),
				row[2].AsNullableInt32(),
				row[3].AsNullableBoolean(),
				row[4].AsDateTime(),
				row[5].AsDateTime());
		}

		/// <summary>
		/// Sorts the common groups into inserts (CommonId 0) and updates (any other id). All
		/// updates run as one batch call, and all inserts go in as one row insert that uses a block
		/// of sequence ids. The returned map joins both lists, so two entries with the same common
		/// key would make ToDictionary throw.
		/// </summary>
		private async Task<Dictionary<ActivityReportCommonKey, int>> UpdateCommonGroupsAsync(
			IDatabaseTransaction transaction,
			Generator.ReportUpdate update,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task())
			{
				cancellationToken.ThrowIfCancellationRequested();

				var updates = new List<ActivityReportCommonGroup>();
				var inserts = new List<ActivityReportCommonGroup>();

				foreach (var commonGroup in CreateCommonGroupUpdates(transaction, update, cancellationToken))
				{
					if (commonGroup.CommonId == 0)
					{
						inserts.Add(commonGroup);
					}
					else
					{
						updates.Add(commonGroup);
					}
				}

				if (updates.Any())
				{
					using (Profiler.Task("Update"))
					{
						// Adds the query index as a suffix to every parameter name, such as
						// CommonId0 and CommonId1, so that parameters from different queries in
						// the same batch cannot clash.
						var queries = updates.Select(
							(cg, i) => DbQuery.Create(
								_activityDatabaseProvider.UpdateCommonGroupSql(i),
								new[]
								{
									DbQueryParameter.Create($"CommonId{i}", cg.CommonId),
									DbQueryParameter.Create($"ReportGroupType{i}", cg.CommonKey.ReportGroupType),
									DbQueryParameter.Create($"KeyHash{i}", cg.CommonKey.KeyHash),
									DbQueryParameter.Create($"GroupType{i}", cg.GroupType),
									DbQueryParameter.Create($"Key{i}", cg.Key),
									DbQueryParameter.Create($"Name{i}", cg.Name),
									DbQueryParameter.Create($"Color{i}", cg.Color),
									DbQueryParameter.Create($"Icon16{i}", cg.Icon16),
									DbQueryParameter.Create($"Icon32{i}", cg.Icon32),
									DbQueryParameter.Create($"IsBillable{i}", cg.IsBillable),
									DbQueryParameter.Create($"UpperKey{i}", cg.Key.ToUpperKey())
								}))
							.ToArray();

						var rowsAffected = await transaction.ExecuteNonQueryAsync(queries, cancellationToken).ConfigureAwait(false);

						// Each update must hit exactly one row. A lower total means some stored
						// group was missing or had changed, and this is raised as a concurrency
						// error.
						if (rowsAffected != updates.Count)
							throw new DBConcurrencyException($"Invalid number of updates. Expected {updates.Count}, but was {rowsAffected}.");

						transaction.ExecuteAfterSuccessfulCommit(() => updates.Each(g => _activityReportCache.UpdateCommonGroup(Tenant, g)));
					}
				}

				if (inserts.Any())
				{
					using (Profiler.Task("Insert"))
					{
						// Reserves one id for each insert. The code treats the returned value as
						// the first id of the block: with 3 inserts and a returned value of 500,
						// the rows get 500, 501 and 502.
						var commonId = await _sequence
							.GetNextValueAsync(transaction, "GroupReport/CommonGroup/Id", inserts.Count, false, cancellationToken)
							.ConfigureAwait(false);

						var rows = inserts
							.Select((cg, i) => DbRow.Create(commonId + i, cg.CommonKey.ReportGroupType, cg.CommonKey.KeyHash, cg.GroupType, cg.Key,
													cg.Name, cg.Color, cg.Icon16, cg.Icon32, cg.IsBillable, cg.Key.ToUpperKey()))
							.ToArray();

						await transaction.InsertRowsAsync(_activityDatabaseProvider.CommonGroupTable, rows, cancellationToken).ConfigureAwait(false);

						// The new ids are written back onto the objects after the insert, so both
						// the returned map and the post-commit cache update use them.
						inserts.Each((cg, i) => cg.CommonId = commonId + i);

						transaction.ExecuteAfterSuccessfulCommit(() => inserts.Each(g => _activityReportCache.UpdateCommonGroup(Tenant, g)));
					}
				}

				return updates
					.Concat(inserts)
					.ToDictionary(g => g.CommonKey, g => g.CommonId);
			}
		}

		/// <summary>
		/// Handles each common group list one at a time: a new list (CommonId 0) takes a single
		/// sequence id and is inserted, while an existing one is updated and must affect exactly
		/// one row. Dictionary.Add throws if two lists share a common key.
		/// </summary>
		private async Task<Dictionary<ActivityReportCommonKey, int>> UpdateCommonGroupListsAsync(
			IDatabaseTransaction transaction,
			Generator.ReportUpdate update,
			CancellationToken cancellationToken)
		{
			using (Profiler.Task("UpdateCommonGroupLists"))
			{
				cancellationToken.ThrowIfCancellationRequested();

				var commonIdByCommonKey = new Dictionary<ActivityReportCommonKey, int>();
				var commonGroupListUpdates = CreateCommonGroupListUpdates(transaction, update, cancellationToken);

				foreach (var commonGroupList in commonGroupListUpdates)
				{
					cancellationToken.ThrowIfCancellationRequested();

					if (commonGroupList.CommonId == 0)
					{
						var commonId = await _sequence
							.GetNextValueAsync(transaction, "GroupReport/CommonGroupList/Id", 1, false, cancellationToken)
							.ConfigureAwait(false);

						await transaction.InsertRowsAsync(_activityDatabaseProvider.CommonGroupListTable, new[]
						{
							DbRow.Create(commonId, commonGroupList.CommonKey.ReportGroupType, commonGroupList.CommonKey.KeyHash,
								commonGroupList.Key, commonGroupList.Name, commonGroupList.Color, commonGroupList.IsBillable, commonGroupList.Key.ToUpperKey())
						}, cancellationToken).ConfigureAwait(false);

						commonGroupList.CommonId = commonId;
					}
					else
					{
						var rowsAffected = await transaction.ExecuteNonQueryAsync(_activityDatabaseProvider.UpdateCommonGroupListSql(),
							new[]
							{
								DbQueryParameter.Create("CommonId", commonGroupList.CommonId),
								DbQueryParameter.Create("ReportGroupType", commonGroupList.CommonKey.ReportGroupType),
								DbQueryParameter.Create("KeyHash", commonGroupList.CommonKey.KeyHash),
								DbQueryParameter.Create("Key", commonGroupList.Key),
								DbQueryParameter.Create("Name", commonGroupList.Name),
								DbQueryParameter.Create("Color", commonGroupList.Color),
								DbQueryParameter.Create("IsBillable", commonGroupList.IsBillable),
								DbQueryParameter.Create("UpperKey", commonGroupList.Key.ToUpperKey()),
							}, cancellationToken).ConfigureAwait(false);

						if (rowsAffected != 1)
							throw new DBConcurrencyException();
					}

					commonIdByCommonKey.Add(commonGroupList.CommonKey, commonGroupList.CommonId);
				}

				if (commonGroupListUpdates.Any())
				{
					// The cache is refreshed only once the transaction commits, so a rolled-back
					// update leaves it unchanged.
					transaction.ExecuteAfterSuccessfulCommit(() => commonGroupListUpdates.Each(gl => _activityReportCache.UpdateCommonGroupList(Tenant, gl)));
				}

				return commonIdByCommonKey;
			}
		}

		/// <summary>
		/// Collects the group ids of created and updated groups, plus those of created and updated
		/// activities that have a group. It resolves them through the entity cache and keeps only
		/// groups whose report group type is in commonReportGroupTypes. It then sets their CommonId
		/// from commonIdByCommonKey.
		/// </summary>
		private void UpdateGroupCommonIds(
			IDatabaseTransaction transaction,
			ActivityReportUpdate update,
			byte[] commonReportGroupTypes,
			Dictionary<ActivityReportCommonKey, int> commonIdByCommonKey,
			CancellationToken cancellationToken)
		{
			var groupsToSetCommonIdFor = update.ReportUpdate
				.CreateGroups
				.Concat(update.ReportUpdate.UpdateGroups)
				.Select(g => g.GroupId)
				.Concat(
					update.CreateActivities
						.Concat(update.UpdateActivities)
						.Where(a => a.GroupId.HasValue)
						.Select(a => a.GroupId.Value))
				.Select(id => update.ReportUpdate.EntityCache.GroupCache[id])
				.Where(g => commonReportGroupTypes.Contains(g.ReportGroupType))
				.Select(g => new { CommonKey = new ActivityReportCommonKey(g), Group = g })
				.ToArray();

			// Keys that the earlier steps already stored are taken from the map. Only the
			// remaining keys are looked up in the database.
			var commonKeysOfEntriesNotYetResolved = groupsToSetCommonIdFor
				.Select(x => x.CommonKey)
				.Where(k => !commonIdByCommonKey.ContainsKey(k))
				.ToArray();

			if (commonKeysOfEntriesNotYetResolved.Any())
			{
				GetCommonGroupIds(transaction, commonKeysOfEntriesNotYetResolved, cancellationToken)
					.Each(k => commonIdByCommonKey.Add(k.Key, k.Value));
			}

			// A key that is still unresolved gets the dictionary default of 0.
			groupsToSetCommonIdFor.Each(x => x.Group.CommonId = commonIdByCommonKey.GetValueOrDefault(x.CommonKey));

			// Copies each group's CommonId from its entity-cache entry onto the group objects in
			// the update.
			update.ReportUpdate.CreateGroups
				.Concat(update.ReportUpdate.UpdateGroups)
				.Each(g => g.CommonId = update.ReportUpdate.EntityCache.GroupCache[g.GroupId].CommonId);

			// Activities without a group get a null CommonGroupId; the others take the CommonId of
			// their cached group.
			update.CreateActivities
				.Concat(update.UpdateActivities)
				.Each(a => a.CommonGroupId = a.GroupId.HasValue ? update.ReportUpdate.EntityCache.GroupCache[a.GroupId.Value].CommonId : null);
		}

		#endregion
	}
}
