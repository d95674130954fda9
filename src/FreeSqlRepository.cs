/*
 * Stores entities through a FreeSql client and applies the base repository's interface for insert,
 * delete, update, lookup, count and paged listing. Single and bulk inserts call the base class
 * first and then continue through an EntityBase overload; the bulk overload converts entities back
 * to TEntity before FreeSql writes them. Database initialisation creates each missing entity table
 * plus an index on CreationTime. The injected client is shared by every call and is disposed with
 * the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Garretor.Distributed.ID;
using Garretor.Entities;
using Microsoft.Extensions.Logging;

namespace Garretor.Repositories;

public class FreeSqlRepository : CodeFirstRepositoryBase
{
    #region fields
    private readonly ILogger _logger;
    private readonly IFreeSql _client;

    #endregion

    /// <summary>
    /// The ID generator goes into the inherited IDGenerator property rather than a field here.
    /// </summary>
    public FreeSqlRepository(
        IFreeSql client,
        IIDGenerator<long> iDGenerator,
        ILogger<FreeSqlRepository> logger)
    {
        _client = client;
        IDGenerator = iDGenerator;
        _logger = logger;
    }

    #region ***Crud

    public override async Task<TEntity> InsertAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The base insert runs first and its returned entity replaces the argument before the cast
        // to EntityBase, so TEntity instances must be EntityBase or the cast throws.
        entity = await base.InsertAsync(entity, cancellationToken);
        return await this.InsertAsync<TEntity>((EntityBase)entity, cancellationToken);
    }
    public override async Task<IEnumerable<TEntity>> InsertManyAsync<TEntity>(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default)
    {
        // The base result is discarded; the original sequence then goes through the EntityBase
        // overload, which casts each item back to TEntity.
        await base.InsertManyAsync(entities, cancellationToken);
        return await this.InsertManyAsync<TEntity>(entities.Cast<EntityBase>(), cancellationToken);
    }
    public override async Task<IEnumerable<TEntity>> InsertManyAsync<TEntity>(IEnumerable<EntityBase> entities, CancellationToken cancellationToken = default(CancellationToken))
    {
        // ExecuteInsertedAsync returns the rows FreeSql reports as inserted rather than the input
        // objects.
        var result = await _client.Insert<TEntity>(entities.Cast<TEntity>()).ExecuteInsertedAsync(cancellationToken);
        return result;
    }

    public override async Task<int> DeleteAsync<TEntity>(long id, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The anonymous object carries the key value for FreeSql's dynamic where, and the result
        // is the affected row count, 0 when nothing matched.
        var result = await _client.Delete<TEntity>(new { id }).ExecuteAffrowsAsync(cancellationToken);
        return result;
    }

    public override async Task<int> DeleteManyAsync<TEntity>(IEnumerable<long> ids, CancellationToken cancellationToken = default)
    {
        // Keys are boxed into an object array because the dynamic where takes objects, not a typed
        // long sequence.
        var result = await _client.Delete<TEntity>(ids.Select(id => (object)id).ToArray()).ExecuteAffrowsAsync(cancellationToken);
        return result;
    }

    public override async Task<int> DeleteAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken)
    {
        var result = await _client.Delete<TEntity>().Where(predicate).ExecuteAffrowsAsync(cancellationToken);
        return result;
    }

    public override async Task<int> UpdateAsync<TEntity>(TEntity entity, CancellationToken cancellationToken = default(CancellationToken))
    {
        // SetSource updates the row matched by the entity's primary key and returns the affected
        // row count.
        var result = await _client.Update<TEntity>().SetSource(entity).ExecuteAffrowsAsync(cancellationToken);
        return result;
    }

    public override async Task<int> UpdateManyAsync<TEntity>(IEnumerable<TEntity> entities, CancellationToken cancellationToken = default)
    {
        var result = await _client.Update<TEntity>().SetSource(entities).ExecuteAffrowsAsync(cancellationToken);
        return result;
    }

    public override async Task<TEntity> GetAsync<TEntity>(long id, bool includeDetails, CancellationToken cancellationToken = default(CancellationToken))
    {
        // The select matches on primary key, so the list holds at most one row and FirstOrDefault
        // yields default when the id is absent.
        var list = await _client.Select<TEntity>(id).ToListAsync<TEntity>(cancellationToken);
        return list.FirstOrDefault();
    }


    public override async Task<TEntity> GetAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, bool includeDetails = false, CancellationToken cancellationToken = default(CancellationToken))
    {
        // includeDetails is passed as FreeSql's flag for loading nested members.
        var list = await _client.Select<TEntity>().Where(predicate).ToListAsync(includeDetails, cancellationToken);
        return list.FirstOrDefault();
    }


    public override async Task<long> GetCountAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, CancellationToken cancellationToken)
    {
        var result = await _client.Select<TEntity>().Where(predicate).CountAsync(cancellationToken);
        return result;
    }

    public override async Task<(List<TEntity>, long)> GetListAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, int pageIndex = 0, int pageSize = 10, bool includeDetails = false, CancellationToken cancellationToken = default(CancellationToken))
    {
        // pageIndex must be at least zero; zero means no paging.
        Check.RangeMin(nameof(pageIndex), pageIndex, 0, true);
        if (pageIndex == 0)
        {
            // Without paging, all matches are returned and the total is simply the list length.
            var list = await _client.Select<TEntity>().Where(predicate).ToListAsync(false, cancellationToken);
            return (list, list.Count);
        }
        else
        {
            // Count(out total) records the full match count before Page trims the rows, so with
            // pageIndex 2 and pageSize 10 the list holds matches 11 to 20 while total counts every
            // match.
            var list = await _client.Select<TEntity>().Where(predicate).Count(out var total).Page(pageIndex, pageSize).ToListAsync(false, cancellationToken);
            return (list, total);
        }
    }

    public override async Task<(List<TEntity>, long)> GetListAsync<TEntity>(Expression<Func<TEntity, bool>> predicate, Action<IOrderBy<TEntity>> orderBy, int pageIndex = 0, int pageSize = 10, bool includeDetails = false, CancellationToken cancellationToken = default(CancellationToken))
    {
        Check.RangeMin(nameof(pageIndex), pageIndex, 0, true);
        if (pageIndex == 0)
        {
            var select = _client.Select<TEntity>().Where(predicate);
            // Ordering is applied to the same select before paging, so pages follow the caller's
            // order; a null callback leaves the order unset.
            orderBy?.Invoke(new FreeSqlOrderBy<TEntity>(select));
            var list = await select.ToListAsync(false, cancellationToken);
            return (list, list.Count);
        }
        else
        {
            var select = _client.Select<TEntity>().Where(predicate);
            orderBy?.Invoke(new FreeSqlOrderBy<TEntity>(select));
            var list = await select.Count(out var total).Page(pageIndex, pageSize).ToListAsync(false, cancellationToken);
            return (list, total);
        }
    }
    #endregion

    protected override async Task OnInitDatabaseAsync()
    {
        foreach (var type in ((ICodeFirst)this).CodeFirst.EntitieTypes)
        {
            var entityInfo = _client.CodeFirst.GetTableByEntity(type);
            if (!_client.DbFirst.ExistsTable(entityInfo.DbName, true))
            {
                _client.CodeFirst.SyncStructure(type);
                // The index is added only when the table is newly created, so existing tables
                // never receive it; a table named Orders gets IdxOrdersCreationTime.
                await _client.Ado.ExecuteNonQueryAsync($"CREATE INDEX Idx{entityInfo.DbName}CreationTime ON {entityInfo.DbName} (CreationTime)");
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        // DisposedValue makes repeated Dispose calls no-ops.
        if (!DisposedValue)
        {
            if (disposing)
            {
                // The client is released only on explicit disposal, not from a finalizer path.
                _client.Dispose();
            }

            DisposedValue = true;
        }
    }
}
