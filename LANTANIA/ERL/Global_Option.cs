/*
 * Maps the single options row, whose properties SqliteHelper reads by reflection.
 */
namespace LANTANIA.ERL
{
    /// <summary>
    /// 全局选项，只有一行。
    /// </summary>
    public class Global_Option : BaseTable
    {
        /// <summary>
        /// Member names are used verbatim as column names by UpdateOption.
        /// </summary>
        public enum ColumnName
        {
            UserPassword,
            LocalWorkPath,
            RegCode
        }

        public string UserPassword { get; set; }
        [Column(MaxLength = 200)]
        public string LocalWorkPath { get; set; }
        public string RegCode { get; set; }
    }
}
