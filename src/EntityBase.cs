/*
 * Base of every stored entity: a long Id and its creation time.
 */
namespace Garretor.Entities;

public abstract class EntityBase
{
    public long Id { get; set; }
    public DateTime CreationTime { get; set; }
}
