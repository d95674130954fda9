/*
 * Defines the base that repositories derive from. It holds the list of entity types for code-first
 * setup, an id generator and a disposed flag, and declares insert, delete, update, get, count and
 * paged list operations on EntityBase rows. The inserts here only stamp each entity with a new id
 * and the current time, then return the same objects. Storage, queries and the work behind
 * InitDatabaseAsync belong to derived classes.
 */
using System.Linq.Expressions;
using Garretor.Distributed.ID;
using Garretor.Entities;

namespace Garretor.Repositories;

public interface IOrderBy<TEntity>
{
    IOrderBy<TEntity> OrderBy<TMember>(Expression<Func<TEntity, TMember>> column);
    IOrderBy<TEntity> OrderBy<TMember>(bool condition, Expression<Func<TEntity, TMember>> column);
    IOrderBy<TEntity> OrderByDescending<TMember>(Expression<Func<TEntity, TMember>> column);
    IOrderBy<TEntity> OrderByDescending<TMember>(bool condition, Expression<Func<TEntity, TMember>> column);
}

public interface ICodeFirst
{
    CodeFirstOptions CodeFirst { get; }
}

public class CodeFirstOptions
{
    public List<Type> EntitieTypes { get; } = new();
}

public abstract class CodeFirstRepositoryBase : ICodeFirst, IDisposable
{
    /// <summary>
    /// This is an explicit implementation, so callers reach it only through an ICodeFirst
    /// reference, as the example and tests do by casting.
    /// </summary>
    CodeFirstOptions ICodeFirst.CodeFirst { get; } = new();

    /// <summary>
    /// Stamp calls NextId on it, so a derived class has to set it before the first insert.
    /// </summary>
    protected IIDGenerator<long> IDGenerator { get; set; }

    protected bool DisposedValue { get; set; }

    public Task InitDatabaseAsync() => OnInitDatabaseAsync();

    protected abstract Task OnInitDatabaseAsync();

    public virtual Task<TEntity> InsertAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : EntityBase, new()
    {
        Stamp(entity);
        return Task.FromResult(entity);
    }

    /// <summary>
    /// Stamps the objects this loop enumerates and returns the same sequence. A lazily built
    /// sequence should be materialized first, because enumerating it again would build fresh
    /// objects without ids.
    /// </summary>
    public virtual Task<IEnumerable<TEntity>> InsertManyAsync<TEntity>(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : EntityBase, new()
    {
        foreach (var entity in entities)
        {
            Stamp(entity);
        }
        return Task.FromResult(entities);
    }

    /// <summary>
    /// TEntity cannot be inferred from an EntityBase argument, so calls that omit it bind to the
    /// generic InsertAsync above. This overload wraps the entity in a one-element array for the
    /// abstract InsertManyAsync.
    /// </summary>
    public async Task<TEntity> InsertAsync<TEntity>(EntityBase entity, CancellationToken cancellationToken = default) where TEntity : EntityBase, new() =>
        (await InsertManyAsync<TEntity>(new[] { entity }, cancellationToken)).First();

    public abstract Task<IEnumerable<TEntity>> InsertManyAsync<TEntity>(IEnumerable<EntityBase> entities, CancellationToken cancellationToken = default) where TEntity : EntityBase, new();
    public abstract Task<int> DeleteAsync<TEntity>(long id, CancellationToken cancellationToken = default) where TEntity : EntityBase, new();
    public abstract Task<int> DeleteManyAsync<TEntity>(IEnumerable<long> ids, CancellationToken cancellationToken = default) where TEntity : EntityBase, new();
    public abstract Task<int> DeleteAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken) where TEntity : EntityBase, new();
    public abstract Task<int> UpdateAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default) where TEntity : EntityBase, new();
    public abstract Task<int> UpdateManyAsync<TEntity>(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default) where TEntity : EntityBase, new();
    public abstract Task<TEntity> GetAsync<TEntity>(long id, bool includeDetails, CancellationToken cancellationToken = default) where TEntity : EntityBase, new();
    public abstract Task<TEntity> GetAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default) where TEntity : EntityBase, new();
    public abstract Task<long> GetCountAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken) where TEntity : EntityBase, new();
    /// <summary>
    /// In the tests, pageIndex 0 returns every match, pages count from 1, and the long counts all
    /// matches, not just the page.
    /// </summary>
    public abstract Task<(List<TEntity>, long)> GetListAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, int pageIndex = 0, int pageSize = 10, bool includeDetails = false, CancellationToken cancellationToken = default) where TEntity : EntityBase, new();
    public abstract Task<(List<TEntity>, long)> GetListAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, Action<IOrderBy<TEntity>> orderBy, int pageIndex = 0, int pageSize = 10, bool includeDetails = false, CancellationToken cancellationToken = default) where TEntity : EntityBase, new();

    public void Dispose()
    {
        Dispose(true);
        // Dispose(true) runs first, and the finalizer is then skipped because cleanup is done.
        GC.SuppressFinalize(this);
    }

    protected abstract void Dispose(bool disposing);

    private void Stamp(EntityBase entity)
    {
        // CreationTime is local time, not UTC.
        entity.Id = IDGenerator.NextId();
        entity.CreationTime = DateTime.Now;
    }
}
