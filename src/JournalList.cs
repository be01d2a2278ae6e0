/*
 * Copies new journal events from the remote API into the blJurnalList table. Proceed runs three
 * steps in order: GetLastLogId reads the highest stored log_id and sets the shared
 * BaseLinkerAPI.last_log_id to one past it. getEvents requests events starting from that id and
 * moves last_log_id past the last one received. SaveRows then inserts each fetched event. The
 * steps share state through JurnalListEvents and the static BaseLinkerAPI fields, so getEvents
 * must run before SaveRows.
 */
using RestSharp;
using RestSharp.Serializers;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace blLib
{
    public class JournalList
    {
        public List<JournalListRow> JurnalListEvents { get; set; }
    /// <summary>
    /// Sends one getJournalList call, passing the token, the method name and the JSON-serialized
    /// JournalListParms as form parameters. A null, non-SUCCESS or empty response leaves
    /// JurnalListEvents empty and last_log_id unchanged.
    /// </summary>
    public void getEvents(int last_log_id)
    {
      string methodName = "getJournalList";
      JurnalListEvents = new List<JournalListRow>();

      JournalListParms Parms = new JournalListParms();
      Parms.last_log_id = last_log_id;
      Parms.logs_types = BaseLinkerAPI.JurnalEventTypes;
      var serializer = new RestSharp.Serializers.JsonSerializer();
      var jsonParms = serializer.Serialize(Parms);
      var client = new RestClient(BaseLinkerAPI.server);
      var request = new RestRequest();
      request.AddParameter("token", BaseLinkerAPI.token);
      request.AddParameter("method", methodName);
      request.AddParameter("parameters", jsonParms);
      var response = client.Post<JournalListData>(request);
      if (response.Data != null && response.Data.status == "SUCCESS" && response.Data.logs != null && response.Data.logs.Count > 0)
      {
        JurnalListEvents.AddRange(response.Data.logs);
        // Uses the last event in response order, not the largest id: if that event has log_id 500,
        // the next request starts at 501.
        BaseLinkerAPI.last_log_id = JurnalListEvents.Last().log_id + 1;
      }

    }

    public int GetLastLogId()
    {
      BaseLinkerAPI.DbConnect();
      // ISNULL turns an empty table into 0, and the check below treats 0 as nothing stored, so the
      // current last_log_id is kept. With a stored maximum of 120, last_log_id becomes 121.
      string sqlCmd = "select ISNULL(max(log_id),0) from [dbo].[blJurnalList]";
      SqlCommand cmd = new SqlCommand(sqlCmd, BaseLinkerAPI.conn);
      try
      {
        var parm = cmd.ExecuteScalar();
        int lastLogId = int.Parse(parm.ToString());
        if (lastLogId != 0) BaseLinkerAPI.last_log_id = lastLogId + 1;
      }
      catch (Exception err)
      {
        // Errors are only logged, and the method still returns the current last_log_id.
        BaseLinkerAPI.AddLog(@"GetLastLogId", err.ToString());
      };
      return BaseLinkerAPI.last_log_id;
    }

    public void SaveRows()
    {
      // Rows are inserted only when there are events and DbConnect reports success, because
      // AddLogRow runs on the shared connection.
      if (JurnalListEvents != null && JurnalListEvents.Count > 0)
      {
        if (BaseLinkerAPI.DbConnect())
        {
          foreach (var row in JurnalListEvents)
          {
            AddLogRow(row);
          }
        }
      }
    }

    /// <summary>
    /// Inserts one event with state 0 and the server timestamp. A failing insert is logged, and the
    /// SaveRows loop goes on with the next row.
    /// </summary>
    public void AddLogRow(JournalListRow row)
    {
      string sqlCmd = "INSERT INTO [dbo].[blJurnalList] ([log_id],[log_type],[order_id],[object_id],[date],[state], TS) " +
          " VALUES (@logId, @logType, @orderId, @objectId, @date, 0, CURRENT_TIMESTAMP); ";

      SqlParameter logIdParm = new SqlParameter("@logId", System.Data.SqlDbType.Int);
      logIdParm.Value = row.log_id;

      SqlParameter logTypeParm = new SqlParameter("@logType", System.Data.SqlDbType.Int);
      logTypeParm.Value = row.log_type;

      SqlParameter orderIdParm = new SqlParameter("@orderId", System.Data.SqlDbType.Int);
      orderIdParm.Value = row.order_id;

      SqlParameter objectIdParm = new SqlParameter("@objectId", System.Data.SqlDbType.Int);
      objectIdParm.Value = row.object_id;

      SqlParameter dateParm = new SqlParameter("@date", System.Data.SqlDbType.Int);
      dateParm.Value = row.date;

      SqlCommand cmd = new SqlCommand(sqlCmd, BaseLinkerAPI.conn);
      cmd.Parameters.Add(logIdParm);
      cmd.Parameters.Add(logTypeParm);
      cmd.Parameters.Add(orderIdParm);
      cmd.Parameters.Add(objectIdParm);
      cmd.Parameters.Add(dateParm);
      try
      {
        cmd.ExecuteNonQuery();
      }
      catch (Exception err)
      {
        BaseLinkerAPI.AddLog(@"AddLogRow", err.ToString());
      };
    }


    public void Proceed()
      {
        GetLastLogId();
        getEvents(BaseLinkerAPI.last_log_id);
        SaveRows();
      }  
    }


  /// <summary>
  /// Serialized to JSON and sent as the parameters field of the getJournalList request.
  /// </summary>
  public class JournalListParms
  {
    public int last_log_id { get; set; }
    public int[] logs_types { get; set; }
  }


  public class JournalListRow
  {
    public int log_id { get; set; }
    public int log_type { get; set; }
    public int order_id { get; set; }
    public int object_id { get; set; }
    public int date { get; set; }
  }

  public class JournalListData
  {
    public String status { get; set; }
    public String storage_id { get; set; }
    public List<JournalListRow> logs { get; set; }
  }

}
