using System;
using System.Collections.Generic;

namespace LANTANIA.ERL.Common
{
    /// <summary>
    /// 查询条件：各项之间为 AND，每项为 列 = 值。null 或空表示所有行。
    /// </summary>
    public class QueryValue : List<QueryValueInfo>
    {
    }

    public class QueryValueInfo
    {
        /// <summary>
        /// 实体的 ColumnName 枚举值
        /// </summary>
        public Enum Column;
        public object Value;

        public QueryValueInfo(Enum Column, object Value)
        {
            this.Column = Column;
            this.Value = Value;
        }
    }
}
