/*
 * Folds a batch of change-log entries into one net change per entity, then builds current and
 * before-change caches of folders, groups and group lists. It also recomputes the derived key and
 * name of group lists whose member groups were renamed, and assembles a ReportUpdate from all of
 * this. CreateEntityCacheAsync reads the ReportChanges that CreateReportChanges returns, and
 * CreateUpdate looks up every changed id in those caches, so both must come from the same
 * ReportChanges. CreateGroupListCalculatedFieldsUpdatesAsync edits the shared EntityCache in
 * place, and CreateUpdate then emits those edited instances. Referenced entities missing from a
 * cache are loaded from IEntityReportDatabase, and any id it does not return raises
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.Timelines;
using Shared.Storage.Timelines.ChangeLogs;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Reporting.Generator
{
	public class ReportGeneratorHelper
	{
		/// <summary>
		/// Walks the entries in order and keeps at most one net change per entity type and id
		/// across four buckets. Create then Update stays a create with the new values. Create then
		/// Delete leaves the creates and becomes a phantom delete. Two Updates merge into one
		/// update. Update then Delete becomes a delete that carries the state from before the
		/// batch.
		/// </summary>
		public static ReportChanges CreateReportChanges(IEnumerable<Change> entries)
		{
			using (Profiler.Task("CreateReportChanges"))
			{
				var createByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();
				var updateByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();
				var deleteByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();
				// Phantom deletes hold entities that were both created and deleted inside this
				// batch.
				var phantomDeleteByEntityTypeAndId = new Dictionary<string, Dictionary<int, ReportChange>>();
				foreach (var entry in entries)
				{
					switch (entry.ChangeType)
					{
						case ChangeType.Create:
							var createsById = createByEntityTypeAndId.GetOrAdd(entry.EntityType, _ => new Dictionary<int, ReportChange>());
							// Dictionary.Add throws ArgumentException if this type and id already
							// has a pending create.
							createsById.Add(entry.EntityId, new ReportChange(entry));
							break;
						case ChangeType.Update:
							var existingCreate = createByEntityTypeAndId.GetValueOrDefault(entry.EntityType)?.GetValueOrDefault(entry.EntityId);
							if (existingCreate != null)
							{
								// The update is recast through Change.CreateNew with its own
								// change id and new values. The entity is therefore still reported
								// as a single create, not as a create plus an update.
								createByEntityTypeAndId[entry.EntityType][entry.EntityId] = new ReportChange(Change.CreateNew(entry.ChangeId, entry.EntityType, entry.EntityId, entry.NewValues));
							}
							else
							{
								var existingUpdate = updateByEntityTypeAndId.GetValueOrDefault(entry.EntityType)?.GetValueOrDefault(entry.EntityId);
								if (existingUpdate != null)
								{
									// ReportChange.Update merges the later entry into the pending
									// update, and the result replaces it.
									updateByEntityTypeAndId[entry.EntityType][entry.EntityId] = existingUpdate.Update(entry);
								}
								else
								{
									var updatesById = updateByEntityTypeAndId.GetOrAdd(entry.EntityType, _ => new Dictionary<int, ReportChange>());
									updatesById[entry.EntityId] = new ReportChange(entry);
								}
							}
							break;
						case ChangeType.Delete:
							var existingCreatesById = createByEntityTypeAndId.GetValueOrDefault(entry.EntityType);
							// Remove returns true only when a pending create existed for this id.
							// The ?? false covers the case where no creates exist yet for this
							// entity type.
							if (existingCreatesById?.Remove(entry.EntityId) ?? false)
							{
								var phantomDeletesById = phantomDeleteByEntityTypeAndId.GetOrAdd(entry.EntityType, _ => new Dictionary<int, ReportChange>());
								phantomDeletesById.Add(entry.EntityId, new ReportChange(entry));
							}
							else
							{
								var deletesById = deleteByEntityTypeAndId.GetOrAdd(entry.EntityType, _ => new Dictionary<int, ReportChange>());
								// A pending update is dropped from the updates and folded into the
								// delete, so the entity is not reported as both updated and
								// deleted.
								var updateBeforeDelete = updateByEntityTypeAndId.GetValueOrDefault(entry.EntityType)?.GetValueOrDefault(entry.EntityId);
								if (updateBeforeDelete != null)
								{
									updateByEntityTypeAndId[entry.EntityType].Remove(entry.EntityId);
									// The delete is built from the pending update through
									// ApplyOldState, using this entry's change id and change type.
									deletesById.Add(entry.EntityId, updateBeforeDelete.ApplyOldState(entry.ChangeId, entry.ChangeType));
								}
								else
								{
									// Add throws ArgumentException if this id already has a
									// pending delete.
									deletesById.Add(entry.EntityId, new ReportChange(entry));
								}
							}
							break;
						default:
							// Any change type other than Create, Update or Delete aborts the whole
							// batch.
							throw new ArgumentOutOfRangeException(nameof(entries), entry.ChangeType, "Invalid change type");
					}
				}
				return new ReportChanges(createByEntityTypeAndId, updateByEntityTypeAndId, deleteByEntityTypeAndId, phantomDeleteByEntityTypeAndId);
			}
		}

		/// <summary>
		/// Fills the caches in dependency order. Folders come first because a group's type needs
		/// its folder key, and groups come before group lists because lists are built from their
		/// groups. Each kind gets a current cache built from NewState and a before-update cache
		/// built from OldState. Entities that are referenced but not changed are loaded from the
		/// database into the current caches only. Source ids are filled last.
		/// </summary>
		public static async Task<EntityCache> CreateEntityCacheAsync(ITimelineService timelineService, IEntityReportDatabase entityReportDatabase, Timeline timeline, ReportChanges reportChanges, ReportGroupType[] validReportGroupTypes, CancellationToken cancellationToken)
		{
			using (Profiler.Task("CreateEntityCache"))
			{
				cancellationToken.ThrowIfCancellationRequested();

				var folderCacheBeforeUpdate = new Dictionary<int, ReportFolder>();
				var folderCache = new Dictionary<int, ReportFolder>();

				var groupCacheBeforeUpdate = new Dictionary<int, ReportGroup>();
				var groupCache = new Dictionary<int, ReportGroup>();

				var groupListCacheBeforeUpdate = new Dictionary<int, ReportGroupList>();
				var groupListCache = new Dictionary<int, ReportGroupList>();

				// Returns creates, updates and deletes for one entity type, plus phantom deletes
				// on request. Current-state caches include phantom deletes so their references
				// still resolve. Before-update caches leave them out.
				IEnumerable<ReportChange> getChanges(string entityType, bool returnPhantomDeletes) =>
					((reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(entityType)?.Values) ?? Enumerable.Empty<ReportChange>())
					.Concat(reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(entityType)?.Values ?? Enumerable.Empty<ReportChange>())
					.Concat(reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(entityType)?.Values ?? Enumerable.Empty<ReportChange>())
					.Concat((returnPhantomDeletes ? reportChanges.PhantomDeleteByEntityTypeAndId.GetValueOrDefault(entityType)?.Values : null) ?? Enumerable.Empty<ReportChange>());

				using (Profiler.Task("FolderCache"))
				{
					// Every folder change, deletes included, gets a current entry from its
					// NewState. Add throws if the same id arrives twice.
					getChanges(EntityTypes.Folder, returnPhantomDeletes: true)
						.Select(c => ReportEntityTranslator.CreateFolder(c.EntityId, c.LastChangeId, c.NewState))
						.Each(f => folderCache.Add(f.FolderId, f));
					// Changes without an OldState are skipped, so only folders that had an earlier
					// state reach the before-update cache.
					getChanges(EntityTypes.Folder, returnPhantomDeletes: false)
						.Where(c => c.OldState != null)
						.Select(c => ReportEntityTranslator.CreateFolder(c.EntityId, c.LastChangeId, c.OldState))
						.Each(f => folderCacheBeforeUpdate.Add(f.FolderId, f));

					// Folder ids named in the old or new state of any group change must be in the
					// cache, because GetReportGroupType reads the folder key.
					var unknownFolderIds = getChanges(EntityTypes.Group, returnPhantomDeletes: true)
						.SelectMany(a => new[] { a.OldState.GetValueOrDefault<int?>("folderId"), a.NewState.GetValueOrDefault<int?>("folderId") })
						.Where(id => id.HasValue)
						.Select(id => id.Value)
						.Where(id => !folderCache.ContainsKey(id))
						.ToArray();
					if (unknownFolderIds.Any())
					{
						var folders = await entityReportDatabase.GetFoldersAsync(timeline.PublishKey, unknownFolderIds, cancellationToken).ConfigureAwait(false);
						// Any requested id the database did not return aborts with the missing ids
						// listed. Without this check, a later folderCache lookup would fail with a
						// less clear KeyNotFoundException.
						var notFound = unknownFolderIds.Except(folders.Select(f => f.FolderId)).ToArray();
						if (notFound.Any())
						{
							throw new InvalidOperationException("Unknown folders: " + string.Join(", ", notFound));
						}
						folders.Each(f => folderCache.Add(f.FolderId, f));
					}
				}

				// The caller passes the folder lookup, so old states can resolve against
				// before-update folders while new states use current folders.
				Func<EntityValues, Func<int, ReportFolder>, ReportGroupType> getGroupType = (values, getFolder) =>
					GetReportGroupType(timeline, values, getFolder, validReportGroupTypes);

				using (Profiler.Task("GroupCache"))
				{
					getChanges(EntityTypes.Group, returnPhantomDeletes: true)
						.Select(c => ReportEntityTranslator.CreateGroup(c.EntityId, c.LastChangeId, getGroupType(c.NewState, id => folderCache[id]), c.NewState))
						.Each(g => groupCache.Add(g.GroupId, g));
					getChanges(EntityTypes.Group, returnPhantomDeletes: false)
						.Where(c => c.OldState != null)
						.Select(c => ReportEntityTranslator.CreateGroup(c.EntityId, c.LastChangeId, getGroupType(c.OldState, id => folderCacheBeforeUpdate.GetValueOrDefault(id) ?? folderCache[id]), c.OldState))
						.Each(g => groupCacheBeforeUpdate.Add(g.GroupId, g));

					// Group ids come from the groupId of activity changes (phantom deletes
					// excluded) and from the groupIds arrays of group list changes. Ids already
					// cached are removed, and Distinct keeps each id from being requested twice.
					var unknownGroupIds = getChanges(EntityTypes.Activity, returnPhantomDeletes: false)
						.SelectMany(a => new[] { a.OldState.GetValueOrDefault<int?>("groupId"), a.NewState.GetValueOrDefault<int?>("groupId") })
						.Where(id => id.HasValue)
						.Select(id => id.Value)
						.Concat(getChanges(EntityTypes.GroupList, returnPhantomDeletes: true)
							.SelectMany(a => (a.OldState.GetArrayOrDefault<int>("groupIds") ?? Enumerable.Empty<int>())
								.Concat(a.NewState.GetArrayOrDefault<int>("groupIds") ?? Enumerable.Empty<int>())))
						.Where(id => !groupCache.ContainsKey(id))
						.Distinct()
						.ToArray();
					await FillGroupCacheWithGroupsAsync(entityReportDatabase, timeline.PublishKey, unknownGroupIds, groupCache, cancellationToken).ConfigureAwait(false);
				}

				using (Profiler.Task("GroupListCache"))
				{
					getChanges(EntityTypes.GroupList, returnPhantomDeletes: true)
						.Select(c => ReportEntityTranslator.CreateGroupList(c.EntityId, c.LastChangeId, getGroupType(c.NewState, id => folderCache[id]), c.NewState, id =>
						{
							// A group list that still exists resolves its groups from the current
							// cache.
							if (c.LastChangeType != ChangeType.Delete)
							{
								return groupCache[id];
							}
							// A deleted group list, including a phantom delete, prefers the
							// pre-update state of its groups and falls back to current groups that
							// did not change.
							return groupCacheBeforeUpdate.GetValueOrDefault(id) ?? groupCache[id];
						}))
						.Each(gl => groupListCache.Add(gl.GroupListId, gl));
					getChanges(EntityTypes.GroupList, returnPhantomDeletes: false)
						.Where(c => c.OldState != null)
						.Select(c => ReportEntityTranslator.CreateGroupList(c.EntityId, c.LastChangeId, getGroupType(c.OldState, id => folderCacheBeforeUpdate.GetValueOrDefault(id) ?? folderCache[id]), c.OldState, id => groupCacheBeforeUpdate.GetValueOrDefault(id) ?? groupCache[id]))
						.Each(gl => groupListCacheBeforeUpdate.Add(gl.GroupListId, gl));

					// Group list ids referenced by activity changes that are not yet cached are
					// loaded so every activity can resolve its group list.
					var unknownGroupListIds = getChanges(EntityTypes.Activity, returnPhantomDeletes: false)
						.SelectMany(a => new[] { a.OldState.GetValueOrDefault<int?>("groupListId"), a.NewState.GetValueOrDefault<int?>("groupListId") })
						.Where(id => id.HasValue)
						.Select(id => id.Value)
						.Where(id => !groupListCache.ContainsKey(id))
						.Distinct()
						.ToArray();
					if (unknownGroupListIds.Any())
					{
						var groupLists = await entityReportDatabase.GetGroupListsAsync(timeline.PublishKey, unknownGroupListIds, cancellationToken).ConfigureAwait(false);
						var notFound = unknownGroupListIds.Except(groupLists.Select(gl => gl.GroupListId)).ToArray();
						if (notFound.Any())
						{
							throw new InvalidOperationException("Unknown group lists: " + string.Join(", ", notFound));
						}
						groupLists.Each(gl => groupListCache.Add(gl.GroupListId, gl));
					}

					// Source ids are filled only after every cache is complete, so entities loaded
					// from the database get them as well.
					await FillEntitySourceIdsAsync(timelineService, timeline, folderCache, groupCache, groupListCache, cancellationToken).ConfigureAwait(false);

					return new EntityCache(folderCacheBeforeUpdate, folderCache, groupCacheBeforeUpdate, groupCache, groupListCacheBeforeUpdate, groupListCache);
				}
			}
		}

		/// <summary>
		/// Applies only to tag-schema timelines. It finds groups whose key or name changed in this
		/// batch, loads every group list containing them, and recomputes each list's key and name.
		/// The recomputed values are written into the cached ReportGroupList instances. It returns
		/// one entry per group list that actually changed, holding its previous key.
		/// </summary>
		public static async Task<ReportGroupListCalculatedFieldsUpdate[]> CreateGroupListCalculatedFieldsUpdatesAsync(IEntityReportDatabase entityReportDatabase, Timeline timeline, ReportChanges reportChanges, EntityCache entityCache, CancellationToken cancellationToken)
		{
			using (Profiler.Task("CreateGroupListCalculatedFieldsUpdates"))
			{
				cancellationToken.ThrowIfCancellationRequested();

				// Timelines of any other schema type have no calculated group list fields to
				// update.
				if (timeline.Schema.Type.Name != ChangeLogSchemas.Tag.Type.Name)
				{
					return new ReportGroupListCalculatedFieldsUpdate[0];
				}

				var updatedGroupIds = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)
					?.Select(g => new
					{
						OldKey = g.Value.OldState.GetValueOrDefault<string>("key"),
						NewKey = g.Value.NewState.GetValueOrDefault<string>("key"),
						OldName = g.Value.OldState.GetValueOrDefault<string>("name"),
						NewName = g.Value.NewState.GetValueOrDefault<string>("name"),
						Change = g.Value,
					})
					.Where(x => x.OldKey != x.NewKey || x.OldName != x.NewName)
					.Select(g => g.Change.EntityId)
					.ToArray();
				// The array is null when the batch has no group updates at all, and empty when
				// updates exist but none change a key or a name.
				if (updatedGroupIds == null || !updatedGroupIds.Any())
				{
					return new ReportGroupListCalculatedFieldsUpdate[0];
				}
				var groupLists = await entityReportDatabase.GetGroupListsContainingGroupIdsAsync(timeline.PublishKey, updatedGroupIds, cancellationToken);
				// CreateKey and CreateName index GroupCache directly, so every member group of
				// every affected list must be loaded first.
				var unknownGroupIds = groupLists.SelectMany(gl => gl.GroupIds)
					.Where(id => !entityCache.GroupCache.ContainsKey(id))
					.ToArray();

				await FillGroupCacheWithGroupsAsync(entityReportDatabase, timeline.PublishKey, unknownGroupIds, entityCache.GroupCache, cancellationToken).ConfigureAwait(false);

				var updates = new Dictionary<int, string>(); // <groupListId, oldKey>
				// Group lists deleted in this batch are skipped, because recomputing them would
				// emit an update for a deleted list.
				foreach (var groupList in groupLists
					.Where(gl => !(reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)?.ContainsKey(gl.GroupListId) ?? false)))
				{
					ReportGroupList cachedGroupList;
					// The cached instance is preferred so the recomputed values land on the object
					// CreateUpdate will emit. A list loaded from the database is added to the
					// cache for the same reason.
					if (!entityCache.GroupListCache.TryGetValue(groupList.GroupListId, out cachedGroupList))
					{
						cachedGroupList = groupList;
						entityCache.GroupListCache.Add(groupList.GroupListId, groupList);
					}

					// For example, member groups 3 and 7 with keys "A" and "B" give the key "A,
					// B", in the order of GroupIds.
					var key = CreateKey(id => entityCache.GroupCache[id], cachedGroupList.GroupIds);
					var name = CreateName(id => entityCache.GroupCache[id], cachedGroupList.GroupIds);
					if (cachedGroupList.Key != key || cachedGroupList.Name != name)
					{
						// The old key is recorded before the overwrite below. Add throws if the
						// same group list is seen twice.
						updates.Add(groupList.GroupListId, cachedGroupList.Key);
						cachedGroupList.Key = key;
						cachedGroupList.Name = name;
						// KeyHash is recomputed from the new key so it stays consistent with it.
						cachedGroupList.KeyHash = ReportHelper.CreateKeyHash(key);
					}
				}

				return updates
					.Select(kv => new ReportGroupListCalculatedFieldsUpdate(kv.Key, kv.Value))
					.ToArray();
			}
		}

		/// <summary>
		/// Copies the report identifiers and new subscription position, then maps each change
		/// bucket to cached entities. Creates and updates carry full entities, deletes carry ids
		/// only, and phantom deletes are not emitted.
		/// </summary>
		public static ReportUpdate CreateUpdate(Report report, ReportTimeline reportTimeline, Timeline timeline, ReportChanges reportChanges, EntityCache entityCache, ReportGroupListCalculatedFieldsUpdate[] groupListCalculatedFieldsUpdates, RandomSequence lastChangeId, ReportGroupType[] validReportGroupTypes = null)
		{
			var update = new ReportUpdate
			{
				SubscriptionKey = report.SubscriptionKey,

				TimelineKey = report.TimelineKey,
				TimelinePublishKey = report.TimelinePublishKey,
				Timestamp = report.Timestamp,
				NewSubscriptionPosition = lastChangeId,

				EntityCache = entityCache,

				ExistingTimeline = reportTimeline,
			};

			// Each lookup throws KeyNotFoundException if the cache was not built from this same
			// ReportChanges.
			update.CreateFolders = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Folder)?.Values.Select(v => entityCache.FolderCache[v.EntityId]).ToArray()
				?? new ReportFolder[0];
			update.UpdateFolders = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Folder)?.Values.Select(v => entityCache.FolderCache[v.EntityId]).ToArray()
				?? new ReportFolder[0];
			update.DeleteFolderIds = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Folder)?.Values.Select(v => v.EntityId).ToArray()
				?? new int[0];

			update.CreateGroups = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)?.Values.Select(v => entityCache.GroupCache[v.EntityId]).ToArray()
				?? new ReportGroup[0];
			update.UpdateGroups = reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)?.Values.Select(v => entityCache.GroupCache[v.EntityId]).ToArray()
				?? new ReportGroup[0];
			update.DeleteGroupIds = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.Group)?.Values.Select(v => v.EntityId).ToArray()
				?? new int[0];

			update.CreateGroupLists = reportChanges.CreateByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)?.Values.Select(v => entityCache.GroupListCache[v.EntityId]).ToArray()
				?? new ReportGroupList[0];
			// Group lists whose key or name was recomputed are appended to the directly updated
			// group lists.
			update.UpdateGroupLists = (reportChanges.UpdateByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)?.Values.Select(v => entityCache.GroupListCache[v.EntityId])
				?? new ReportGroupList[0])
				.Concat(groupListCalculatedFieldsUpdates.Select(u => entityCache.GroupListCache[u.GroupListId]))
				.ToArray();
			update.DeleteGroupListIds = reportChanges.DeleteByEntityTypeAndId.GetValueOrDefault(EntityTypes.GroupList)?.Values.Select(v => v.EntityId).ToArray()
				?? new int[0];

			update.MinTime = report.MinTime;

			// A missing report timeline is created. An existing one goes to UpdateTimeline, which
			// CreateTimeline leaves null when nothing differs.
			if (reportTimeline == null)
			{
				update.CreateTimeline = CreateTimeline(null, timeline);
			}
			else
			{
				update.UpdateTimeline = CreateTimeline(reportTimeline, timeline);
			}

			return update;
		}

		/// <summary>
		/// Does nothing for an empty id array. Otherwise it loads the groups, throws listing any id
		/// not returned, and adds the rest. Add throws if an id is already in the cache.
		/// </summary>
		public static async Task FillGroupCacheWithGroupsAsync(IEntityReportDatabase entityReportDatabase, string timelinePublishKey, int[] unknownGroupIds, Dictionary<int, ReportGroup> groupCache, CancellationToken cancellationToken)
		{
			if (unknownGroupIds.Any())
			{
				var groups = await entityReportDatabase.GetGroupsAsync(timelinePublishKey, unknownGroupIds, cancellationToken).ConfigureAwait(false);
				var notFound = unknownGroupIds.Except(groups.Select(g => g.GroupId)).ToArray();
				if (notFound.Any())
				{
					throw new InvalidOperationException("Unknown groups: " + string.Join(", ", notFound));
				}
				groups.Each(g => groupCache.Add(g.GroupId, g));
			}
		}

		/// <summary>
		/// Joins the member groups' keys with ", " in GroupIds order.
		/// </summary>
		public static string CreateKey(Func<int, ReportGroup> getGroup, int[] groupIds)
		{
			return CreateList(getGroup, groupIds, g => g.Key);
		}

		public static string CreateName(Func<int, ReportGroup> getGroup, int[] groupIds)
		{
			return CreateList(getGroup, groupIds, g => g.Name);
		}

		/// <summary>
		/// Maps the schema type name, the state's groupType and the key of its folder (null when
		/// folderId is absent) through ReportGroupTypeMap. A null whitelist accepts any result, and
		/// a type outside a given whitelist throws.
		/// </summary>
		public static ReportGroupType GetReportGroupType(Timeline timeline, EntityValues state, Func<int, ReportFolder> getFolder, ReportGroupType[] validReportGroupTypes = null)
		{
			var groupFolderId = state.GetValueOrDefault<int?>("folderId");
			var reportGroupType = ReportGroupTypeMap.GetGroupType(timeline.Schema.Type.Name, state.GetValueOrDefault<string>("groupType"), groupFolderId == null ? null : getFolder(groupFolderId.Value).Key);
			if (validReportGroupTypes != null && !validReportGroupTypes.Contains(reportGroupType))
			{
				throw new InvalidOperationException(string.Format("Invalid group type: {0}", reportGroupType));
			}
			return reportGroupType;
		}

		/// <summary>
		/// Only entries whose getter returns null are sent to the service. Each returned pair is
		/// written back through the setter, and the indexer throws if the service returns an id
		/// that is not in the dictionary.
		/// </summary>
		public static async Task FillEntitySourceIdsAsync<T>(ITimelineService timelineService, string timelineKey, string entityType, Dictionary<int, T> entitiesByEntityId, Func<T, string> getSourceId, Action<T, string> setSourceId, CancellationToken cancellationToken)
		{
			var entityIdsWithNoSourceId = entitiesByEntityId.Where(kv => getSourceId(kv.Value) == null).Select(kv => kv.Key).ToArray();
			if (entityIdsWithNoSourceId.Any())
			{
				var sourceIds = await timelineService.GetEntitySourceIdsAsync(timelineKey, entityType, entityIdsWithNoSourceId, cancellationToken).ConfigureAwait(false);
				sourceIds.Each(kv => setSourceId(entitiesByEntityId[kv.Key], kv.Value));
			}
		}

		/// <summary>
		/// An existing report timeline needs updating when any of these five fields differs.
		/// SchemaName and BaseSchemaName are checked separately in CreateTimeline.
		/// </summary>
		public static bool DoesReportTimelineRequireUpdate(ReportTimeline reportTimeline, Timeline timeline)
		{
			return reportTimeline.Name != timeline.Name
				|| reportTimeline.SchemaVersion != timeline.Schema.Type.Version
				|| reportTimeline.BaseSchemaVersion != timeline.Schema.Type.BaseType.Version
				|| reportTimeline.OwnerId != timeline.OwnerId
				|| reportTimeline.EnvironmentId != timeline.EnvironmentId;
		}

		/// <summary>
		/// Clips activity changes so that no interval starts before minTime. Changes that lie
		/// wholly before it are dropped, and updates that cross it are reclassified as creates or
		/// deletes.
		/// </summary>
		public static void TrimActivitiesByMinTime(ReportChanges reportChanges, DateTime minTime)
		{
			// Each bucket is copied with ToDictionary so the live dictionaries can be changed
			// while the copies are looped over.
			var createActivityChanges = reportChanges.CreateByEntityTypeAndId.Where(x => x.Key == EntityTypes.Activity).SelectMany(a => a.Value).ToDictionary();
			var updateActivityChanges = reportChanges.UpdateByEntityTypeAndId.Where(x => x.Key == EntityTypes.Activity).SelectMany(a => a.Value).ToDictionary();
			var deleteActivityChanges = reportChanges.DeleteByEntityTypeAndId.Where(x => x.Key == EntityTypes.Activity).SelectMany(a => a.Value).ToDictionary();

			foreach (var createChange in createActivityChanges)
			{
				var oldTimeInterval = createChange.Value.NewState.GetActivityTimeInterval();
				var trimmedTimeInterval = TrimByMinTime(oldTimeInterval, minTime);
				// For example, with minTime 10:00, a create for 08:00–09:00 trims to null and is
				// removed, while 09:00–11:00 becomes 10:00–11:00 and is rewritten.
				if (trimmedTimeInterval == null)
				{
					reportChanges.CreateByEntityTypeAndId[EntityTypes.Activity].Remove(createChange.Key);
				}
				else if (!trimmedTimeInterval.Equals(oldTimeInterval))
				{
					var newState = createChange.Value.NewState.AddOrReplaceWith(new EntityValues(trimmedTimeInterval.CreateFieldValue()));
					var newChange = UpdateReportChange(createChange.Value, ChangeType.Create, EntityValues.Empty, newState);
					// The above code has already populated a type of change list, so is no null reference problem
					// ReSharper disable once PossibleNullReferenceException 
					reportChanges.CreateByEntityTypeAndId[EntityTypes.Activity][newChange.EntityId] = newChange;
				}
			}

			foreach (var updateChange in updateActivityChanges)
			{
				var oldTimeInterval = updateChange.Value.OldState.GetActivityTimeInterval();
				var trimmedOldTimeInterval = TrimByMinTime(oldTimeInterval, minTime);

				var newTimeInterval = updateChange.Value.NewState.GetActivityTimeInterval();
				var trimmedNewTimeInterval = TrimByMinTime(newTimeInterval, minTime);

				// TrimByMinTime returns the same instance when there is nothing to clip and null
				// when nothing remains. This test is therefore true only when trimming changes at
				// least one side.
				if (!newTimeInterval.Equals(trimmedNewTimeInterval) || !oldTimeInterval.Equals(trimmedOldTimeInterval))
				{
					reportChanges.UpdateByEntityTypeAndId[EntityTypes.Activity].Remove(updateChange.Key);

					// If the old interval lay wholly before minTime, the activity first becomes
					// visible now. It turns into a create if its new interval survives and
					// disappears if it does not.
					if (trimmedOldTimeInterval == null)
					{
						if (trimmedNewTimeInterval != null)
						{
							var updatedState = updateChange.Value.NewState.AddOrReplaceWith(new EntityValues(trimmedNewTimeInterval.CreateFieldValue()));
							var updatedChange = UpdateReportChange(updateChange.Value, ChangeType.Create, EntityValues.Empty, updatedState);
							reportChanges.CreateByEntityTypeAndId.GetOrAdd(EntityTypes.Activity, _ => new Dictionary<int, ReportChange>()).Add(updatedChange.EntityId, updatedChange);
						}
					}
					else if (trimmedNewTimeInterval == null)
					{
						// A new interval wholly before minTime turns the change into a delete. The
						// trimmed old interval is written into NewState, the field that delete
						// changes read their interval from in this method.
						var newStateValue = updateChange.Value.NewState.AddOrReplaceWith(new EntityValues(trimmedOldTimeInterval.CreateFieldValue()));
						var deletedChange = UpdateReportChange(updateChange.Value, ChangeType.Delete, EntityValues.Empty, newStateValue);
						reportChanges.DeleteByEntityTypeAndId.GetOrAdd(EntityTypes.Activity, _ => new Dictionary<int, ReportChange>()).Add(deletedChange.EntityId, deletedChange);
					}
					else
					{
						// When both sides survive, the change stays an update with both intervals
						// trimmed.
						var oldStateValue = updateChange.Value.OldState.AddOrReplaceWith(new EntityValues(trimmedOldTimeInterval.CreateFieldValue()));
						var newStateValue = updateChange.Value.NewState.AddOrReplaceWith(new EntityValues(trimmedNewTimeInterval.CreateFieldValue()));
						var updatedChange = UpdateReportChange(updateChange.Value, ChangeType.Update, oldStateValue, newStateValue);
						reportChanges.UpdateByEntityTypeAndId[EntityTypes.Activity].Add(updatedChange.EntityId, updatedChange);
					}
				}
			}

			foreach (var deleteChange in deleteActivityChanges)
			{
				// Delete changes read their interval from NewState.
				var oldTimeInterval = deleteChange.Value.NewState.GetActivityTimeInterval();
				var trimmedTimeInterval = TrimByMinTime(oldTimeInterval, minTime);
				if (trimmedTimeInterval == null)
				{
					reportChanges.DeleteByEntityTypeAndId[EntityTypes.Activity].Remove(deleteChange.Key);
				}
				else if (!trimmedTimeInterval.Equals(oldTimeInterval))
				{
					var newState = deleteChange.Value.NewState.AddOrReplaceWith(new EntityValues(trimmedTimeInterval.CreateFieldValue()));
					var newChange = UpdateReportChange(deleteChange.Value, ChangeType.Delete, EntityValues.Empty, newState);
					reportChanges.DeleteByEntityTypeAndId[EntityTypes.Activity][newChange.EntityId] = newChange;
				}
			}
		}

		/// <summary>
		/// There are three cases. If minTime is at or before the start, the interval comes back
		/// unchanged. If minTime is at or after the end, the result is null. Otherwise the start
		/// moves to minTime with the interval's own offset. For example, 09:00–11:00 with minTime
		/// 10:00 gives 10:00–11:00, and CreateValidOrNull may still return null.
		/// </summary>
		private static ActivityTimeInterval TrimByMinTime(ActivityTimeInterval timeInterval, DateTime minTime)
		{
			if (minTime <= timeInterval.StartLocal)
			{
				return timeInterval;
			}
			if (minTime >= timeInterval.EndLocal)
			{
				return null;
			}
			return ActivityTimeInterval.CreateValidOrNull(new DateTimeOffset(minTime, timeInterval.Offset), timeInterval.EndLocal);
		}

		/// <summary>
		/// Builds a fresh activity change that keeps the original last change id and entity id,
		/// with the given change type and states, stamped with DateTime.Now.
		/// </summary>
		private static ReportChange UpdateReportChange(ReportChange change, ChangeType changeType, EntityValues oldState, EntityValues newState)
		{
			return new ReportChange(new Change(change.LastChangeId, changeType, EntityTypes.Activity, change.EntityId, oldState, newState, false, DateTime.Now));
		}

		/// <summary>
		/// Source ids are looked up only for timelines on the Activities update protocol. Folders,
		/// groups and group lists are filled one after another.
		/// </summary>
		private static async Task FillEntitySourceIdsAsync(ITimelineService timelineService, Timeline timeline, Dictionary<int, ReportFolder> folderCache, Dictionary<int, ReportGroup> groupCache, Dictionary<int, ReportGroupList> groupListCache, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			if (timeline.UpdateProtocol != TimelineUpdateProtocol.Activities)
			{
				return;
			}

			await FillEntitySourceIdsAsync(timelineService, timeline.TimelineKey, EntityTypes.Folder, folderCache, f => f.SourceId, (f, sid) => f.SourceId = sid, cancellationToken).ConfigureAwait(false);
			await FillEntitySourceIdsAsync(timelineService, timeline.TimelineKey, EntityTypes.Group, groupCache, g => g.SourceId, (g, sid) => g.SourceId = sid, cancellationToken).ConfigureAwait(false);
			await FillEntitySourceIdsAsync(timelineService, timeline.TimelineKey, EntityTypes.GroupList, groupListCache, gl => gl.SourceId, (gl, sid) => gl.SourceId = sid, cancellationToken).ConfigureAwait(false);
		}

		/// <summary>
		/// Refuses any change of schema name or base schema name. Returns null when an existing
		/// timeline needs no update. Otherwise it returns a fresh ReportTimeline that keeps the
		/// existing Other object or starts an empty ExpandoObject.
		/// </summary>
		private static ReportTimeline CreateTimeline(ReportTimeline reportTimeline, Timeline timeline)
		{
			if (reportTimeline != null)
			{
				if (reportTimeline.SchemaName != timeline.Schema.Type.Name)
				{
					throw new InvalidOperationException(
						"Schema type name change is not supported. Old name is '" + reportTimeline.SchemaName + "', new name is '" +
						timeline.Schema.Type.Name + ".");
				}
				if (reportTimeline.BaseSchemaName != timeline.Schema.Type.BaseType.Name)
				{
					throw new InvalidOperationException(
						"Schema base type name change is not supported. Old name is '" + reportTimeline.BaseSchemaName + "', new name is '" +
						timeline.Schema.Type.BaseType.Name + ".");
				}
				if (!DoesReportTimelineRequireUpdate(reportTimeline, timeline))
				{
					return null;
				}
			}

			return new ReportTimeline
			{
				TimelineKey = timeline.TimelineKey,
				PublishKey = timeline.PublishKey,
				Name = timeline.Name,
				SchemaName = timeline.Schema.Type.Name,
				SchemaVersion = timeline.Schema.Type.Version,
				BaseSchemaName = timeline.Schema.Type.BaseType.Name,
				BaseSchemaVersion = timeline.Schema.Type.BaseType.Version,
				OwnerId = timeline.OwnerId,
				EnvironmentId = timeline.EnvironmentId,
				Other = reportTimeline?.Other ?? new ExpandoObject(),
			};
		}

		/// <summary>
		/// A null array throws ArgumentNullException and an empty one throws ArgumentException.
		/// Values are joined in array order, and getGroup's own failure, such as a missing cache
		/// key, propagates.
		/// </summary>
		private static string CreateList(Func<int, ReportGroup> getGroup, int[] groupIds, Func<ReportGroup, string> getValue)
		{
			if (groupIds == null)
			{
				throw new ArgumentNullException(nameof(groupIds));
			}
			if (!groupIds.Any())
			{
				throw new ArgumentException("No groups found.", nameof(groupIds));
			}
			return string.Join(", ", groupIds.Select(id => getValue(getGroup(id))));
		}
	}
}
