/*
 * Base columns for business rows: an identity id, creation stamp and soft-delete fields.
 */
using System;
using FreeSql.DataAnnotations;

namespace RALVAVEX.FreesqlContext
{
    /// <summary>
    /// 实体基类，删除为软删除
    /// </summary>
    public abstract class BaseEntity
    {
        /// <summary>
        /// IsIdentity marks id as generated by the database, so inserts leave the column out.
        /// </summary>
        [Column(Name = "id", IsIdentity = true)]
        public long Id { get; set; }

        [Column(Name = "created_at")]
        public DateTime CreatedAt { get; set; }

        [Column(Name = "created_by")]
        public long CreatedBy { get; set; }

        [Column(Name = "is_deleted")]
        public bool IsDeleted { get; set; }

        [Column(Name = "deleted_by")]
        public long DeletedBy { get; set; }

        /// <summary>
        /// Nullable, unlike DeletedBy, which defaults to 0.
        /// </summary>
        [Column(Name = "deleted_at")]
        public DateTime? DeletedAt { get; set; }
    }
}
