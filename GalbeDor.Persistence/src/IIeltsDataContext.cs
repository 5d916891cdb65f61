/*
 * Exposes the IELTS data context through an interface as six entity sets, the underlying Database
 * facade and SaveChangesAsync. Callers can query and change entities through the sets, then commit
 * those changes with SaveChangesAsync, all without depending on a concrete context type.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using System.Threading;
using System.Threading.Tasks;

namespace GalbeDor.Persistence;

public interface IIeltsDataContext
{
    DbSet<IeltsProfile> IeltsProfiles { get; }
    DbSet<IeltsTask> IeltsTasks { get; }
    DbSet<IeltsEvent> IeltsEvents { get; }
    DbSet<IeltsContent> IeltsContent { get; }
    DbSet<IeltsOperation> IeltsOperations { get; }
    DbSet<IeltsCheckpoint> IeltsCheckpoints { get; }
    DatabaseFacade Database { get; }
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
