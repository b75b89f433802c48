/*
 * Keeps named integer counters as PostgreSQL sequences in the current schema, each name mapped to
 * a lowercase sequence name of letters, digits and underscores. Reserving and setting values first
 * take a transaction-scoped advisory lock on that name and create the sequence if absent, so those
 * calls need an open transaction and hold the lock until it ends. Reading the current value only
 * queries the pg_sequences catalog and creates nothing.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;

namespace Shared.Storage.Sequences
{
    /// <summary>
    /// PostgreSQL sequences, made on first use. A name such as "Document/Team/Id" becomes the sequence document_team_id.
    /// Reservations of one name are serialized by a transaction lock, so the values of one reservation are consecutive.
    /// </summary>
    public class SqlSequence : ISqlSequence
    {
        public async Task<int> GetNextValueAsync(IDatabaseTransaction transaction, string name, int count, bool flag, CancellationToken cancellationToken)
        {
            var sequence = await LockAndCreateAsync(transaction, name, cancellationToken).ConfigureAwait(false);
            // nextval takes the first value and setval moves the sequence to the last value of the
            // block, returning it; e.g. with the sequence at 10 and count 3, nextval gives 11,
            // setval stores 13, and the method returns 13 - 3 + 1 = 11.
            var last = await transaction.ExecuteScalarAsync($"select setval('{sequence}', nextval('{sequence}') + @Count - 1)",
                new[] { DbQueryParameter.Create("Count", count) }, cancellationToken).ConfigureAwait(false);
            return last.AsInt32() - count + 1;
        }

        public async Task<int?> GetCurrentValueAsync(IDatabaseQueryable queryable, string name, CancellationToken cancellationToken)
        {
            var value = await queryable.ExecuteScalarAsync(
                "select coalesce(last_value, 0) from pg_sequences where schemaname = current_schema() and sequencename = @Name",
                new[] { DbQueryParameter.Create("Name", GetSequenceName(name)) }, cancellationToken).ConfigureAwait(false);
            // No catalog row gives null; a sequence whose last_value is null in pg_sequences reads
            // as 0 through coalesce.
            return value == null ? null : value.AsInt32();
        }

        public async Task SetCurrentValueAsync(IDatabaseTransaction transaction, string name, int value, bool flag, CancellationToken cancellationToken)
        {
            var sequence = await LockAndCreateAsync(transaction, name, cancellationToken).ConfigureAwait(false);
            await transaction.ExecuteScalarAsync($"select setval('{sequence}', @Value)",
                new[] { DbQueryParameter.Create("Value", value) }, cancellationToken).ConfigureAwait(false);
        }

        public Task DeleteAsync(IDatabaseTransaction transaction, string name, CancellationToken cancellationToken)
        {
            return transaction.ExecuteNonQueryAsync($"drop sequence if exists {GetSequenceName(name)}", cancellationToken);
        }

        private static async Task<string> LockAndCreateAsync(IDatabaseTransaction transaction, string name, CancellationToken cancellationToken)
        {
            var sequence = GetSequenceName(name);
            // The lock key is the hashtext of the sequence name, so names with equal hashes also
            // wait on each other; minvalue 0 lets SetCurrentValueAsync store 0.
            await transaction.ExecuteNonQueryAsync(
                $"select pg_advisory_xact_lock(hashtext(@Name)); create sequence if not exists {sequence} minvalue 0 start 1",
                new[] { DbQueryParameter.Create("Name", sequence) }, cancellationToken).ConfigureAwait(false);
            return sequence;
        }

        private static string GetSequenceName(string name)
        {
            // Runs of other characters collapse to one underscore and underscores at either end
            // are trimmed, e.g. "My  Seq-2" becomes my_seq_2.
            return Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
        }
    }
}
