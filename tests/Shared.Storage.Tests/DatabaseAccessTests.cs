/*
 * Tests the SQL access layer against the fixture's PostgreSQL database. One test creates a table
 * inside a transaction and inserts rows given by position or by column name. It then runs a batch
 * of parameterized updates and records which after-commit callbacks fire on commit and on disposal
 * without commit. Finally it reads the rows back in batches of two. The other test drives
 * SqlSequence through reserving ranges and reading, setting and deleting named sequences, all
 * inside one transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Shared.Storage.Databases;
using Shared.Storage.Sequences;
using Xunit;

namespace Shared.Storage.Tests
{
    public class DatabaseAccessTests : IClassFixture<DatabaseFixture>
    {
        private static readonly CancellationToken None = CancellationToken.None;
        private readonly DatabaseFixture _fixture;

        public DatabaseAccessTests(DatabaseFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public async Task TransactionInsertsRowsRunsQueryBatchesAndReportsHowItEnded()
        {
            // This column order is what DbRow.Create's positional values map to: VisitId, Name,
            // VisitedUtcTime.
            var table = DbTable.Create("Visit", new[] { DbColumn.Create<int>("VisitId"), DbColumn.Create<string>("Name"), DbColumn.Create<DateTime?>("VisitedUtcTime") });
            var ended = new List<string>();
            using (var transaction = await _fixture.Database.StartTransactionAsync(None))
            {
                await transaction.ExecuteNonQueryAsync("create table Visit (VisitId int, Name text, VisitedUtcTime timestamp)", None);
                // The second row lists its columns out of order and the third leaves both nullable
                // columns null, so inserts must match values by name and accept nulls.
                await transaction.InsertRowsAsync(table, new[]
                {
                    DbRow.Create(1, "a", new DateTime(2026, 1, 1, 8, 0, 0, DateTimeKind.Utc)),
                    new DbRow { { "Name", "b" }, { "VisitId", 2 }, { "VisitedUtcTime", null } },
                    DbRow.Create(3, null, null)
                }, None);
                // Each update changes one row, and the batched call returns the sum, 2.
                Assert.Equal(2, await transaction.ExecuteNonQueryAsync(new[]
                {
                    new DbQuery("update Visit set Name = 'x' where VisitId = @VisitId", DbQueryParameter.Create("VisitId", 1)),
                    DbQuery.Create("update Visit set Name = 'y' where VisitId = @VisitId", new[] { DbQueryParameter.Create("VisitId", 2) })
                }, None));
                // ExecuteAfterCommit gets a null exception on success, and
                // ExecuteAfterSuccessfulCommit runs after it, giving "committed" then "succeeded".
                transaction.ExecuteAfterCommit(e => ended.Add(e == null ? "committed" : "failed"));
                transaction.ExecuteAfterSuccessfulCommit(() => ended.Add("succeeded"));
                transaction.Commit();
            }
            Assert.Equal(new[] { "committed", "succeeded" }, ended);

            // Disposing without Commit rolls the delete back: the after-commit callback gets an
            // exception, the success callback does not run, and the rows remain for the reads
            // below.
            using (var transaction = await _fixture.Database.StartTransactionAsync(None))
            {
                await transaction.ExecuteNonQueryAsync("delete from Visit", None);
                transaction.ExecuteAfterCommit(e => ended.Add(e == null ? "committed" : "failed"));
                transaction.ExecuteAfterSuccessfulCommit(() => ended.Add("succeeded"));
            }
            Assert.Equal("failed", ended.Last());

            using var connection = await _fixture.Database.OpenConnectionAsync(None);
            var batches = new List<string[]>();
            // The parameter has no UTC kind yet still matches row 1's stored time. With a batch
            // size of 2, the three matching rows ("x", "y", then row 3's null name) arrive in two
            // callbacks.
            await connection.EnumerateValuesAsync("select Name from Visit where VisitedUtcTime is null or VisitedUtcTime = @Time order by VisitId",
                new[] { DbQueryParameter.Create("Time", new DateTime(2026, 1, 1, 8, 0, 0)) }, 2,
                (rows, ct) =>
                {
                    batches.Add(rows.Select(r => r[0].AsString()).ToArray());
                    return Task.CompletedTask;
                }, None);
            Assert.Equal(new[] { new[] { "x", "y" }, new string[] { null } }, batches);
            // A null int? parameter makes the comparison with null match no row, so the scalar
            // result is null.
            Assert.Null(await connection.ExecuteScalarAsync("select Name from Visit where VisitId = @Id", new[] { DbQueryParameter.Create<int?>("Id", null) }, None));
        }

        [Fact]
        public async Task SequenceReservesConsecutiveValuesFromItsCurrentValue()
        {
            var sequence = new SqlSequence();
            using var transaction = await _fixture.Database.StartTransactionAsync(None);
            // A sequence never set has no current value. Reserving 3 returns 1, so values 1 to 3
            // are taken; the next reservation starts at 4, which then becomes the current value.
            Assert.Null(await sequence.GetCurrentValueAsync(transaction, "Test/Content/Id", None));
            Assert.Equal(1, await sequence.GetNextValueAsync(transaction, "Test/Content/Id", 3, false, None));
            Assert.Equal(4, await sequence.GetNextValueAsync(transaction, "Test/Content/Id", 1, true, None));
            Assert.Equal(4, await sequence.GetCurrentValueAsync(transaction, "Test/Content/Id", None));

            // After the current value is set to 10 the next reservation starts at 11. Deleting the
            // sequence makes its current value null again.
            await sequence.SetCurrentValueAsync(transaction, "Test/Copy/Id", 10, true, None);
            Assert.Equal(11, await sequence.GetNextValueAsync(transaction, "Test/Copy/Id", 2, false, None));
            await sequence.DeleteAsync(transaction, "Test/Copy/Id", None);
            Assert.Null(await sequence.GetCurrentValueAsync(transaction, "Test/Copy/Id", None));
        }
    }
}
