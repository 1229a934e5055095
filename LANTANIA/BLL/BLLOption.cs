/*
 * Reads and writes the single Global_Option row through SqliteHelper, and builds a machine code
 * from facts about the local machine. Each getter reloads the row through GetOption. Each update
 * goes through UpdateOption, which rewrites the column on every row of the table.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using LANTANIA.DAL;
using LANTANIA.ERL;
using LANTANIA.ERL.Common;
using LANTANIA.IBLL;
using LANTANIA.Stubs;

namespace LANTANIA.BLL
{
    public class BLLOption : IBLLOption
    {
        private Global_Option GetOption()
        {
            // Top 1 with no filter or order gives LIMIT 1 OFFSET 0. The schema inserts a row
            // whenever the table is empty, so index 0 exists once the database has been opened.
            return SqliteHelper.Select<Global_Option>(1, 0, null, null, false)[0];
        }

        private OperationResult UpdateOption(Global_Option.ColumnName Column, string Value)
        {
            ColValList cvl = new ColValList();
            cvl.Add(new ColValPair(Column, Value));
            // A null Where leaves out the WHERE clause. A SqliteException is not caught here and
            // reaches the caller.
            SqliteHelper.Update("Global_Option", cvl, null);
            return new OperationResult(true, string.Empty);
        }

        public bool VerifyUserPassword(string Password)
        {
            return GetOption().UserPassword == Password;
        }

        public OperationResult UpdateUserPassword(string Password)
        {
            return UpdateOption(Global_Option.ColumnName.UserPassword, Password);
        }

        public string GetLocalWorkPath()
        {
            return GetOption().LocalWorkPath;
        }

        public OperationResult UpdateLocalWorkPath(string LocalWorkPath)
        {
            return UpdateOption(Global_Option.ColumnName.LocalWorkPath, LocalWorkPath);
        }

        public string GetMachineCode()
        {
            // For example, name PC1, 4 processors and platform Win32NT give the input
            // PC1|4|Win32NT.
            string strMachine = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion.Platform;
            using (MD5 md5 = MD5.Create())
            {
                string strHex = BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(strMachine))).Replace("-", string.Empty);
                // The 16-byte hash gives 32 hex digits, cut into four groups of eight, so the code
                // is 35 characters shaped like XXXXXXXX-XXXXXXXX-XXXXXXXX-XXXXXXXX.
                return strHex.Substring(0, 8) + "-" + strHex.Substring(8, 8) + "-" + strHex.Substring(16, 8) + "-" + strHex.Substring(24, 8);
            }
        }

        // 注册码由制作方的授权服务器验证
        public bool VerifyRegCode(string RegCode)
        {
            // The machine code is recomputed on every call rather than read from the stored
            // options.
            return RegisterServer.VerifyRegCode(GetMachineCode(), RegCode);
        }

        public OperationResult UpdateRegCode(string RegCode)
        {
            return UpdateOption(Global_Option.ColumnName.RegCode, RegCode);
        }
    }
}
