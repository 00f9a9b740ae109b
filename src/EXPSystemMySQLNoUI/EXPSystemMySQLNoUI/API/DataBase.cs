/*
 * Runs SQL against MySQL and caches each player's experience and level in memory for the round.
 * Every ReadData or UpdateData call builds a connection string from Plugin.Instance.Config, opens
 * a new connection and disposes it before returning. Plugin.Instance must therefore be set before
 * any call. PlayerEXP and PlayerLVL are static dictionaries keyed by user ID and shared with every
 * caller. AddExp scales an award by the configured multiplier, adds it to PlayerEXP, and one
 * second later derives the level from the total.
 */
using Exiled.API.Features;
using MEC;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;

namespace EXPSystemMySQLNoUI.API
{
    public class DataBase
    {
        public static string xpAll = "";

        public static string userAll = "";

        public static string lvlAll = "";

        public static string nickNameAll = "";

        /// <summary>
        /// Cumulative experience per user ID; it is the source from which PlayerLVL is derived.
        /// </summary>
        public static Dictionary<string, int> PlayerEXP = new Dictionary<string, int>();
        /// <summary>
        /// Level per user ID, computed as experience divided by 150 with integer division.
        /// </summary>
        public static Dictionary<string, int> PlayerLVL = new Dictionary<string, int>();
        public static Dictionary<string, string> PlayerNickName = new Dictionary<string, string>();

        public static Dictionary<string, string> mvpMusicPath = new Dictionary<string, string>();

        public static Dictionary<string, string> playerWelcomeContent = new Dictionary<string, string>();

        /// <summary>
        /// Delegates with an empty parameter array, so no parameters are added to the command.
        /// </summary>
        public static DataTable ReadData(string sql)
        {
            return ReadData(sql, new MySqlParameter[0]);
        }

        public static DataTable ReadData(string sql, params MySqlParameter[] parameters)
        {
            // Config values are read on every call, so edited settings take effect on the next
            // query without any reconnect.
            string connectionString = "server=" + Plugin.Instance.Config.XPServer + ";user=" + Plugin.Instance.Config.XPUser + ";database=" + Plugin.Instance.Config.XPDataBase + ";port=" + Plugin.Instance.Config.XPPort + ";password=" + Plugin.Instance.Config.XPPassword + "";
            // The using block disposes the connection on return and on exception; database errors
            // propagate to the caller.
            using (var conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    // The null check lets a caller pass an explicit null array instead of omitting
                    // the parameters.
                    if (parameters != null)
                    {
                        foreach (var parameter in parameters)
                        {
                            cmd.Parameters.Add(parameter);
                        }
                    }
                    using (var dap = new MySqlDataAdapter(cmd))
                    {
                        var ds = new DataSet();
                        dap.Fill(ds);
                        // Only the first result set is returned, so the SQL must produce at least
                        // one; otherwise Tables is empty and this index throws.
                        return ds.Tables[0];
                    }
                }
            }
        }

        public static void UpdateData(string sql)
        {
            UpdateData(sql, new MySqlParameter[0]);
        }

        public static void UpdateData(string sql, params MySqlParameter[] parameters)
        {
            string connectionString = "server=" + Plugin.Instance.Config.XPServer + ";user=" + Plugin.Instance.Config.XPUser + ";database=" + Plugin.Instance.Config.XPDataBase + ";port=" + Plugin.Instance.Config.XPPort + ";password=" + Plugin.Instance.Config.XPPassword + "";
            using (var conn = new MySqlConnection(connectionString))
            {
                conn.Open();
                using (var cmd = new MySqlCommand(sql, conn))
                {
                    if (parameters != null)
                    {
                        foreach (var parameter in parameters)
                        {
                            cmd.Parameters.Add(parameter);
                        }
                    }
                    // The affected-row count is discarded, so an UPDATE that matches no row
                    // completes silently.
                    cmd.ExecuteNonQuery();
                }
            }
        }

        public void RoundEnd(Exiled.Events.EventArgs.Server.RoundEndedEventArgs ev)
        {
        }


        /// <summary>
        /// A null player gets nothing. With OverrideExp 2 and an award of 20, 40 is added; a
        /// resulting total of 310 gives level 310 / 150 = 2.
        /// </summary>
        public static void AddExp(Player p, int exp)
        {
            if (p != null)
            {
                if (PlayerEXP.ContainsKey(p.UserId))
                {
                    exp *= Plugin.Instance.Config.OverrideExp;
                    var nowExp = PlayerEXP[p.UserId] + exp;
                    PlayerEXP[p.UserId] = nowExp;
                    // The level is recomputed from the dictionary when the delay fires, so several
                    // awards within one second each recompute from the latest total.
                    Timing.CallDelayed(1f, () =>
                    {

                        var lvl = PlayerEXP[p.UserId] / 150;
                        PlayerLVL[p.UserId] = lvl;
                        // The shown name becomes the level prefix followed by the real nickname.
                        p.CustomName = string.Format("[Lv.{0}]{1}", lvl, p.Nickname);
                    });
                }
                else
                {
                    // With no cached entry, the total starts at the scaled award instead of adding
                    // to it, and this branch leaves the shown name unchanged.
                    exp *= Plugin.Instance.Config.OverrideExp;
                    PlayerEXP[p.UserId] = exp;
                    Timing.CallDelayed(1f, () =>
                    {
                        var lvl = PlayerEXP[p.UserId] / 150;
                        PlayerLVL[p.UserId] = lvl;
                    });
                }
            }
        }
    }
}
