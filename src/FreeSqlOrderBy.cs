/*
 * Passes ordering calls straight through to a FreeSql select query; each method returns this same
 * wrapper, so callers can chain several sort keys onto one shared query.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using FreeSql;
namespace Garretor.Repositories
{
    ///<inheritdoc cref="IOrderBy{TEntity}"/>
    internal class FreeSqlOrderBy<TEntity> : IOrderBy<TEntity>
    {
        /// <summary>
        /// Every ordering call acts on this query and discards its return value, so it relies on
        /// the query being changed in place.
        /// </summary>
        readonly ISelect<TEntity> _select;
        public FreeSqlOrderBy(ISelect<TEntity> select)
        {
            this._select = select;
        }

        public IOrderBy<TEntity> OrderBy<TMember>(Expression<Func<TEntity, TMember>> column)
        {
            _select.OrderBy(column);
            return this;
        }

        /// <summary>
        /// When condition is false, FreeSql skips this column, so optional sort keys can be chained
        /// without branching.
        /// </summary>
        public IOrderBy<TEntity> OrderBy<TMember>(bool condition,Expression<Func<TEntity, TMember>> column)
        {
            _select.OrderBy(condition,column);
            return this;
        }
        public IOrderBy<TEntity> OrderByDescending<TMember>(Expression<Func<TEntity, TMember>> column)
        {
            _select.OrderByDescending(column);
            return this;
        }
        public IOrderBy<TEntity> OrderByDescending<TMember>(bool condition,Expression<Func<TEntity, TMember>> column)
        {
            _select.OrderByDescending(condition,column);
            return this;
        }
    }
}
