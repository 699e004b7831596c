/*
 * Records command outcomes keyed by user, hdp and id in a local SQLite file. This lets a command
 * run once and lets its result be reported until it is acknowledged. Begin claims an id as running
 * or returns the outcome already stored; Complete writes the final status. Unacknowledged lists
 * finished results, and Acknowledge marks one as delivered.
 */
using GalvaRia.Model.Gms;
using Microsoft.Data.Sqlite;
namespace GalvaRia.ServiceBase.Gms;
internal sealed class HdpReceiptStore
{
    private readonly string _connectionString;
    /// <summary>
    /// On open, every row still marked running is set to failed with an explanatory message. A
    /// command cut off by a process exit is therefore reported as failed, and Begin returns that
    /// outcome instead of letting it run again.
    /// </summary>
    public HdpReceiptStore(string directory) { Directory.CreateDirectory(directory); _connectionString = new SqliteConnectionStringBuilder { DataSource=Path.Combine(directory,"client-receipts.db"), Pooling=false }.ToString(); using var c=Open(); using var m=c.CreateCommand(); m.CommandText="CREATE TABLE IF NOT EXISTS receipts (\n  userid TEXT NOT NULL, hdpid TEXT NOT NULL, id TEXT NOT NULL,\n  status TEXT NOT NULL, message TEXT NOT NULL, acknowledged INTEGER NOT NULL DEFAULT 0,\n  PRIMARY KEY(userid, hdpid, id));\nUPDATE receipts SET status='failed', message='client interrupted; outcome unknown; not reexecuted'\n  WHERE status='running';"; m.ExecuteNonQuery(); }
    /// <summary>
    /// Pooling is off, so every call opens a fresh connection. Each connection uses full
    /// synchronous writes and waits up to 5000 ms when the database is locked.
    /// </summary>
    private SqliteConnection Open() { var c=new SqliteConnection(_connectionString); c.Open(); using var m=c.CreateCommand(); m.CommandText="PRAGMA synchronous=FULL; PRAGMA busy_timeout=5000;"; m.ExecuteNonQuery(); return c; }
    /// <summary>
    /// Returns null when the insert created a new running row, meaning the caller should execute
    /// the command. Otherwise it returns the existing row's status and message, read in the same
    /// transaction, so a repeated id gets the stored outcome.
    /// </summary>
    public HdpCommandOutcome? Begin(string user,string hdp,string id) { using var c=Open(); using var t=c.BeginTransaction(); using var i=c.CreateCommand(); i.Transaction=t; i.CommandText="INSERT OR IGNORE INTO receipts(userid,hdpid,id,status,message) VALUES($u,$h,$i,'running','');"; Bind(i,user,hdp,id); if(i.ExecuteNonQuery()==1){t.Commit();return null;} using var q=c.CreateCommand(); q.Transaction=t; q.CommandText="SELECT status,message FROM receipts WHERE userid=$u AND hdpid=$h AND id=$i;"; Bind(q,user,hdp,id); using var r=q.ExecuteReader(); r.Read(); var o=new HdpCommandOutcome(r.GetString(0),r.GetString(1)); r.Close(); t.Commit(); return o; }
    /// <summary>
    /// Only running or pending rows are updated, so a finished outcome is never overwritten.
    /// acknowledged is reset to 0 so the new result is reported.
    /// </summary>
    public void Complete(string user,string hdp,string id,HdpCommandOutcome outcome) { using var c=Open(); using var m=c.CreateCommand(); m.CommandText="UPDATE receipts SET status=$s,message=$m,acknowledged=0 WHERE userid=$u AND hdpid=$h AND id=$i AND status IN ('running','pending');"; Bind(m,user,hdp,id); m.Parameters.AddWithValue("$s",outcome.Status); m.Parameters.AddWithValue("$m",outcome.Message); m.ExecuteNonQuery(); }
    public void Acknowledge(string user,string hdp,string id){using var c=Open();using var m=c.CreateCommand();m.CommandText="UPDATE receipts SET acknowledged=1 WHERE userid=$u AND hdpid=$h AND id=$i;";Bind(m,user,hdp,id);m.ExecuteNonQuery();}
    /// <summary>
    /// Returns at most 256 finished, unacknowledged results per call; running and pending rows are
    /// excluded.
    /// </summary>
    public List<(string Id,HdpCommandOutcome Outcome)> Unacknowledged(string user,string hdp){using var c=Open();using var m=c.CreateCommand();m.CommandText="SELECT id,status,message FROM receipts WHERE userid=$u AND hdpid=$h AND acknowledged=0 AND status IN ('success','failed','cancelled') LIMIT 256;";m.Parameters.AddWithValue("$u",user);m.Parameters.AddWithValue("$h",hdp);using var r=m.ExecuteReader();var list=new List<(string,HdpCommandOutcome)>(); while(r.Read()) list.Add((r.GetString(0),new HdpCommandOutcome(r.GetString(1),r.GetString(2))));return list;}
    private static void Bind(SqliteCommand command,string user,string hdp,string id){command.Parameters.AddWithValue("$u",user);command.Parameters.AddWithValue("$h",hdp);command.Parameters.AddWithValue("$i",id);}
}
