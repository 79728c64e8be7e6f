/*
 * Gives Entity Framework entities a primary key of any chosen type, marked with [Key].
 */
using System.ComponentModel.DataAnnotations;

namespace Resto.Front.Api.JoFotaraPlugin.DAL.Entities
{

    internal class BaseEntity<TKey>
    {
        [Key]
        public TKey Id { get; set; }
    }
}
