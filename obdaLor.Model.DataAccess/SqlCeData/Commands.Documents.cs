/*
 * Builds the INSERT command for one page table, tied to a single connection picked from the table
 * context. The constructor takes the Content or Archive connection from the engine and remembers
 * the context. Each read of InsertCommand then creates a fresh command on that shared connection,
 * with twelve typed parameters but no values. The command is not opened or executed here.
 */
using System;
using System.Data.SqlServerCe;
using obdaLor.Model.DataContract;
using obdaLor.Model.Common;

namespace obdaLor.Model.DataAccess.SqlCeData
{
    public partial class Database
    {
        public partial class Documents
        {
            private partial class Commands : NotificationEntity
            {
                /// <summary>
                /// Private Reference to the Database Engine Class that generates the SQL Connections
                /// </summary>
                private SqlCeConnection _conn;

                /// <summary>
                /// Engine that supplies the connection chosen in the constructor.
                /// </summary>
                private Engine _databaseEngine;

                /// <summary>
                /// The enum member's name is used as the target table name. For example,
                /// TableContext.Archive gives "INSERT INTO Archive".
                /// </summary>
                private TableContext _context;

                public Commands(Engine databaseEngine, TableContext context)
                {
                    _databaseEngine = databaseEngine;

                    // Only Documents and Archive are accepted. Any other context throws before
                    // _context is assigned, so a built instance always has a connection.
                    if (context == TableContext.Documents)
                        _conn = _databaseEngine.GetConnection(Engine.ConnectionPoolType.Content);
                    else if (context == TableContext.Archive)
                        _conn = _databaseEngine.GetConnection(Engine.ConnectionPoolType.Archive);
                    else
                        throw new System.ArgumentNullException("Context of the Content Class was not initialized correctly.");

                    _context = context;
                }

                #region Private Properties

                #region Commands

                #region InsertCommand

                /// <summary>
                /// Every get builds a new command object, so parameter values set on one command
                /// never carry over to the next.
                /// </summary>
                private SqlCeCommand InsertCommand
                {
                    get
                    {
                        SqlCeCommand cmd = new SqlCeCommand();
                        // The command shares the instance connection and does not open it. Opening
                        // it is left to whoever executes the command.
                        cmd.Connection = _conn;

                        //generate the sql command
                        var sqlCommand = new System.Text.StringBuilder();
                        // Because the table name comes from the context value, the enum member
                        // names must match the table names in the database.
                        sqlCommand.Append(string.Format("INSERT INTO {0} ", _context.ToString()));
                        sqlCommand.Append("(");
                        // Column order here must line up position by position with the parameter
                        // placeholders in the VALUES list below.
                        sqlCommand.Append("PageID,PageNumber,DocData,Section,Title,PageDate,FileDate,ReplacementDate,PageComment,DocVersion,MailingNumber,MailingDate");
                        sqlCommand.Append(") ");
                        sqlCommand.Append("VALUES ");
                        sqlCommand.Append("(");
                        sqlCommand.Append("@pageid,@pagenumber,@docdata,@section,@title,@pagedate,@filedate,@replacementdate,@pagecomment,@docversion,@mailingnumber,@mailingdate");
                        sqlCommand.Append(")");

                        //provide the command for the insert statement
                        cmd.CommandText = sqlCommand.ToString();

                        //instantiate the paramters required to perform the insert operation
                        SqlCeParameter id = new SqlCeParameter("@pageid", System.Data.SqlDbType.UniqueIdentifier);
                        // The declared sizes cap the string values. The page number is a
                        // fixed-length four-character NChar, while the section, title and comment
                        // allow up to 100 characters.
                        SqlCeParameter pn = new SqlCeParameter("@pagenumber", System.Data.SqlDbType.NChar, 4);
                        SqlCeParameter dd = new SqlCeParameter("@docdata", System.Data.SqlDbType.Image);
                        SqlCeParameter sn = new SqlCeParameter("@section", System.Data.SqlDbType.NVarChar, 100);
                        SqlCeParameter ti = new SqlCeParameter("@title", System.Data.SqlDbType.NVarChar, 100);
                        SqlCeParameter pd = new SqlCeParameter("@pagedate", System.Data.SqlDbType.NVarChar, 20);
                        SqlCeParameter fd = new SqlCeParameter("@filedate", System.Data.SqlDbType.DateTime);
                        SqlCeParameter rd = new SqlCeParameter("@replacementdate", System.Data.SqlDbType.NVarChar, 20);
                        SqlCeParameter pc = new SqlCeParameter("@pagecomment", System.Data.SqlDbType.NVarChar, 100);
                        SqlCeParameter dv = new SqlCeParameter("@docversion", System.Data.SqlDbType.NVarChar, 10);
                        SqlCeParameter mn = new SqlCeParameter("@mailingnumber", System.Data.SqlDbType.NVarChar, 20);
                        SqlCeParameter md = new SqlCeParameter("@mailingDate", System.Data.SqlDbType.DateTime);

                        //add parameters and values to the command
                        cmd.Parameters.Add(id);
                        // Parameters are added with no values, so each one must be assigned before
                        // the command is executed.
                        cmd.Parameters.Add(pn);
                        cmd.Parameters.Add(dd);
                        cmd.Parameters.Add(sn);
                        cmd.Parameters.Add(ti);
                        cmd.Parameters.Add(pd);
                        cmd.Parameters.Add(fd);
                        cmd.Parameters.Add(rd);
                        cmd.Parameters.Add(pc);
                        cmd.Parameters.Add(dv);
                        cmd.Parameters.Add(mn);
                        cmd.Parameters.Add(md);

                        return cmd;
                    }
                }

                #endregion

                #endregion
                #endregion
            }
        }
    }
}
