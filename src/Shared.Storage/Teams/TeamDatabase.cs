/*
 * Stores teams as "Team" documents through a caching document database, converting between Team
 * and TeamDto with the delegates set up in the constructor. Saves and deletes hold a lock keyed by
 * the team id while they read the previous state and write. After the lock is released, a
 * TeamSaved event carrying the before and after values is sent to the observer. A null after value
 * signals a deletion, and a null before value signals a creation.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Profiling;
using Shared.Storage.DocumentDb;

namespace Shared.Storage.Teams
{
	public class TeamDatabase
	{
		private readonly DocumentDatabaseWithCaching<Team, int, TeamDto> _documentDatabase;
		private readonly IObserver<TeamSaved> _teamSavedObserver;
		private readonly AsyncLockWithKey _updateLock = new AsyncLockWithKey(true);

		public TeamDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, IObserver<TeamSaved> teamSavedObserver)
		{
			_teamSavedObserver = teamSavedObserver;
			
			// The stored timestamp is not serialized into the document. On each write a new one is
			// computed by parsing the current value and taking Next. Once the write is done,
			// SetUpdateDocumentMetadata copies the id, timestamp and updated time back into the
			// DTO.
			var configuration = DocumentConfiguration.Create<TeamDto>()
				.SetDocumentType("Team")
				.SetId(u => u.TeamId, autoIncrement: false)
				.SetComputedTimestamp(
					t => t.Timestamp,
					t => RandomSequence.Parse(t).Next().Format())
				.SetUpdatedUtcTime(t => t.UpdatedUtcTime,  autoInitialize: false)
				.DoNotSerialize(t => t.Timestamp)
				.SetUpdateDocumentMetadata((ct, dm) =>
				{
					ct.TeamId = Convert.ToInt32(dm.Id);
					ct.Timestamp = dm.Timestamp;
					ct.UpdatedUtcTime = dm.UpdatedUtcTime;
					return ct;
				});
			
			// The arguments convert DTO to Team and string ids to int, convert Team to DTO and int
			// ids to string, and select an entity's id, timestamp and updated time.
			_documentDatabase = documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create<Team, int, TeamDto>(
				configuration,
				d => d.CreateTeam(), 
				Convert.ToInt32,
				TeamDto.Create,
				Convert.ToString,
				e => e.TeamId,
				e => e.Timestamp,
				e => e.UpdatedUtcTime,
				TimeSpan.FromMinutes(5)));
		}		

		public async Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
		{
			using (Profiler.Task("TeamDatabase.Save"))
			{
				Team teamBefore;
				Team savedTeam;
				// The key is the team id as text. Every unsaved team has TeamId 0, so all
				// creations share the key "0" and run one at a time.
				using (await _updateLock.LockAsync(team.TeamId.ToString(), cancellationToken).ConfigureAwait(false))
				{
					if (team.Timestamp == null)
					{
						teamBefore = null;
						savedTeam = await _documentDatabase.CreateAsync(team, cancellationToken).ConfigureAwait(false);
					}
					else
					{
						// The stored version is read inside the lock so that teamBefore is the
						// exact state this update replaces.
						teamBefore = await _documentDatabase.GetSingleAsync(team.TeamId, cancellationToken).ConfigureAwait(false);
						savedTeam = await _documentDatabase.UpdateAsync(team, cancellationToken).ConfigureAwait(false);
					}
				}

				_teamSavedObserver.OnNext(new TeamSaved(teamBefore, savedTeam));
				return savedTeam;
				
			}
		}
		
		public async Task DeleteAsync(int teamId, CancellationToken cancellationToken)
		{
			using (Profiler.Task("TeamDatabase.Delete"))
			{
				Team teamBefore;
				using (await _updateLock.LockAsync(teamId.ToString(), cancellationToken).ConfigureAwait(false))
				{
					teamBefore = await _documentDatabase.GetSingleAsync(teamId, cancellationToken).ConfigureAwait(false);
					// A missing team is a silent no-op, and no event is raised.
					if (teamBefore == null)
					{
						return;
					}

					await _documentDatabase.DeleteAsync(teamBefore, cancellationToken).ConfigureAwait(false);
				}
				_teamSavedObserver.OnNext(new TeamSaved(teamBefore, null));
			}
		}
		
		public async Task<Team> GetAsync(int teamId, CancellationToken cancellationToken)
		{
			using (Profiler.Task("TeamDatabase.Get"))
			{
				return await _documentDatabase.GetSingleAsync(teamId, cancellationToken).ConfigureAwait(false);
			}
		}

		public async Task<Team[]> GetAllAsync(CancellationToken cancellationToken)
		{
			using (Profiler.Task("TeamDatabase.GetAll"))
			{
				return await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			}
		}
	}
}
