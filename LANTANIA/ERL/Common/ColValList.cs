/*
 * Holds column–value pairs for SqliteHelper.Update, which writes each Column's enum name as the
 * column and binds Value as a parameter.
 */
using System;
using System.Collections.Generic;

namespace LANTANIA.ERL.Common
{
    /// <summary>
    /// 更新时要设置的列及其新值。
    /// </summary>
    public class ColValList : List<ColValPair>
    {
    }

    public class ColValPair
    {
        /// <summary>
        /// 实体的 ColumnName 枚举值
        /// </summary>
        public Enum Column;
        /// <summary>
        /// A null Value is stored as an empty string.
        /// </summary>
        public object Value;

        public ColValPair(Enum Column, object Value)
        {
            this.Column = Column;
            this.Value = Value;
        }
    }
}
