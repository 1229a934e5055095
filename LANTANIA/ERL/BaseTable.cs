/*
 * Defines the binding flags SqliteHelper uses to pick entity columns: public instance properties
 * declared on the entity class itself, with inherited ones left out. Also defines a per-property
 * length attribute.
 */
using System;
using System.Reflection;

namespace LANTANIA.ERL
{
    /// <summary>
    /// 实体的基类：实体的每个列是一个公共实例属性，表名即实体类名。
    /// </summary>
    public abstract class BaseTable
    {
        /// <summary>
        /// 选出实体的列属性所用的绑定标志
        /// </summary>
        public const BindingFlags ENTITY_COLUMN_BINDFLAG = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
    }

    /// <summary>
    /// 列的约束：最大字符数。
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ColumnAttribute : Attribute
    {
        public int MaxLength { get; set; }
    }
}
