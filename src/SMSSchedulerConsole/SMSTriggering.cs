/*
 * ADO.NET helper that runs stored procedures, or in GettingDataFromDatabase a SQL text, against
 * the database named by the decrypted connection string. The constructor decrypts the connection
 * string once and keeps it. Each data method then creates a new SqlConnection, stores it in the
 * shared connClass field, runs one command with no timeout and closes the connection in finally.
 * Exceptions are rethrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Cryptographys;

namespace SMSSchedulerConsole
{
    public class SMSTriggering
    {        
        /// <summary>
        /// Replaced by every data method with a new connection; CloseCon in finally acts on
        /// whatever connection the field holds at that moment.
        /// </summary>
        SqlConnection connClass;       
        string strDecryptedString = string.Empty;
        public SMSTriggering()
        {
            try
            {
                // Decrypt returns an empty string when it fails, so a bad key or setting shows up
                // only when a method opens a connection with that string.
                strDecryptedString = Cryptography.GetDecryptedConnectionString();
            }
            catch (Exception ex)
            {
                // throw ex resets the stack trace to this line, and the same holds for the other
                // catch blocks in this class.
                throw ex;
            }

            

        }


        /// <summary>
        /// Opens the connection only when it is closed, so a connection in any other state is left
        /// as it is.
        /// </summary>
        public void OpenCon(SqlConnection ConnOpen)
        {
            if (ConnOpen.State == System.Data.ConnectionState.Closed)
                ConnOpen.Open();
        }

        /// <summary>
        /// Closes and disposes the connection only when it is open, so a connection that was
        /// already closed is not disposed here.
        /// </summary>
        public void CloseCon(SqlConnection ConnClose)
        {
            if (ConnClose.State == System.Data.ConnectionState.Open)
            {
                ConnClose.Close();
                ConnClose.Dispose();
            }
        }

        public DataTable GettingDataFromDatabase(string SqlQuery, string tableName)
        {
            try
            {
                // SqlDataAdapter.Fill opens and closes a closed connection by itself, so no
                // OpenCon call is needed here.
                connClass = new SqlConnection(strDecryptedString);
                SqlDataAdapter adapter = new SqlDataAdapter(SqlQuery, connClass);
                DataSet dSet = new DataSet();
                adapter.Fill(dSet, tableName);
                // If there are several result sets, only the first is returned.
                dSet.Tables[0].TableName = tableName;
                adapter.Dispose();
                return dSet.Tables[0];
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
            }
        }

        public DataSet GettingDataset(string strCmd)
        {
            SqlCommand cmd;
            connClass = new SqlConnection(strDecryptedString);
            SqlDataAdapter dataAdapter = new System.Data.SqlClient.SqlDataAdapter();
            DataSet dSet = new System.Data.DataSet();
            cmd = connClass.CreateCommand();
            cmd.Connection = connClass;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = strCmd;
            // A CommandTimeout of 0 sets no time limit, so a slow procedure holds up the whole
            // run.
            cmd.CommandTimeout = 0;
            // The connection is opened before the try, so a failed Open reaches the caller
            // directly and the finally below does not run.
            OpenCon(connClass);
            try
            {
                dataAdapter.SelectCommand = cmd;
                dataAdapter.Fill(dSet);
                dataAdapter.SelectCommand.Connection.Close();
                dataAdapter.SelectCommand.Dispose();
                dataAdapter.Dispose();
                return dSet;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
                cmd.Parameters.Clear();
                cmd.Dispose();
            }
        }

        public DataSet GettingDataset(SqlParameter[] paramCol, string strCmd)
        {
            SqlCommand cmd;
            connClass = new SqlConnection(strDecryptedString);
            SqlDataAdapter dataAdapter = new System.Data.SqlClient.SqlDataAdapter();
            DataSet dSet = new System.Data.DataSet();
            cmd = connClass.CreateCommand();

            cmd.Connection = connClass;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = strCmd;
            // The caller's parameter objects are attached here and cleared in finally, so the same
            // objects can be added to another command afterwards.
            cmd.Parameters.AddRange(paramCol);
            cmd.CommandTimeout = 0;
            OpenCon(connClass);
            try
            {
                dataAdapter.SelectCommand = cmd;
                dataAdapter.Fill(dSet);
                dataAdapter.SelectCommand.Connection.Close();
                dataAdapter.SelectCommand.Dispose();
                dataAdapter.Dispose();
                return dSet;
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
                cmd.Parameters.Clear();
                cmd.Dispose();
            }
        }
      

        public void SP_Execute(SqlParameter[] paramCol, string strCmd)
        {
            SqlCommand cmd;
            connClass = new SqlConnection(strDecryptedString);
            cmd = connClass.CreateCommand();
            cmd.Connection = connClass;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = strCmd;
            cmd.Parameters.AddRange(paramCol);
            cmd.CommandTimeout = 0;
            OpenCon(connClass);

            try
            {
                // Any result or row count from the procedure is discarded.
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
                cmd.Parameters.Clear();
            }
        }


        public DataTable GettingDataTable(string strCmd)
        {
            SqlCommand cmd;
            connClass = new SqlConnection(strDecryptedString);
            SqlDataAdapter dataAdapter = new System.Data.SqlClient.SqlDataAdapter();
            DataSet dSet = new System.Data.DataSet();
            cmd = connClass.CreateCommand();
            cmd.Connection = connClass;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = strCmd;
            cmd.CommandTimeout = 0;
            OpenCon(connClass);

            try
            {
                dataAdapter.SelectCommand = cmd;
                dataAdapter.Fill(dSet);
                dataAdapter.SelectCommand.Connection.Close();
                dataAdapter.SelectCommand.Dispose();
                dataAdapter.Dispose();
                // Tables[0] throws if the procedure returns no result set, and that exception is
                // rethrown to the caller.
                return dSet.Tables[0];
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
                cmd.Parameters.Clear();
                cmd.Dispose();
            }
        }
        public int SP_ExecuteWithReturn(SqlParameter[] paramCol, string strCmd)
        {
            SqlCommand cmd;
            connClass = new SqlConnection(strDecryptedString);
            cmd = connClass.CreateCommand();
            cmd.Connection = connClass;
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = strCmd;
            cmd.Parameters.AddRange(paramCol);
            cmd.CommandTimeout = 0;
            OpenCon(connClass);
            int intReturnID = 0;
            try
            {
                // The cast needs the first column of the first row to be an int; no rows gives
                // null and the cast throws, as does any other type such as bigint or decimal.
                intReturnID = (int)cmd.ExecuteScalar();
           
            }
            catch (Exception ex)
            {
                throw ex;
            }
            finally
            {
                CloseCon(connClass);
                cmd.Parameters.Clear();
                cmd.Dispose();
            }
            return intReturnID; 
        }
    }
}
