/*
 * Awards experience for gameplay events and moves it between MySQL and the in-memory cache.
 * WaitingForPlayers clears the caches. Verified loads or inserts the player's row and sets a
 * level-prefixed name. Combat, escape, cuffing and SCP events call AddExp with fixed base amounts.
 * Left writes the cached experience and level back to the table. cuffingPlayer links Handcuffing
 * to Escaping so that the player who cuffed someone is credited when that target escapes.
 */
using Exiled.API.Features;
using Exiled.Events.EventArgs.Player;
using Exiled.Events.EventArgs.Server;
using MEC;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EXPSystemMySQLNoUI
{
    public class XpEventHandler
    {
        /// <summary>
        /// Maps a cuffed target to the player who cuffed them; a later cuffing of the same target
        /// overwrites the earlier cuffer.
        /// </summary>
        public Dictionary<Player,Player> cuffingPlayer = new Dictionary<Player,Player>();

        public Dictionary<Player, int> KillCount = new Dictionary<Player, int>();

        /// <summary>
        /// Runs before each round, so players verifying afterwards reload their values from the
        /// database.
        /// </summary>
        public void Waitingforplayer()
        {
            KillCount.Clear();
            cuffingPlayer.Clear();
            API.DataBase.PlayerNickName.Clear();
            API.DataBase.PlayerEXP.Clear();
            API.DataBase.PlayerLVL.Clear();
        }

        private API.DataBase dataBase;

        public void Verified(VerifiedEventArgs ev)
        {
            
            if (ev.Player != null)
            {
                // A player with an empty nickname gets no database row and no cache entry.
                if (ev.Player.Nickname != "")
                {
                    try
                    {

                        dataBase = new API.DataBase();

                        // A placeholder prefix is shown while the row is read; the read itself
                        // blocks until the query returns.
                        ev.Player.CustomName = "[获取中]" + ev.Player.Nickname;

                        int LVL;

                        string sql = "SELECT * FROM " + Plugin.Instance.Config.XPTables + " WHERE UserID=@UserID;";

                        System.Data.DataTable data = API.DataBase.ReadData(sql, new MySqlParameter("@UserID", ev.Player.UserId));

                        if (data.Rows.Count > 0)
                        {
                            //更新昵称
                            int xp;

                            // XP and LVL come back as objects and are parsed from their text; a
                            // non-numeric value throws FormatException, which the catch below
                            // logs, leaving the player uncached.
                            string xpStr = data.Rows[0]["XP"].ToString();

                            string lvlStr = data.Rows[0]["LVL"].ToString();

                            xp = int.Parse(xpStr);
                            LVL = int.Parse(lvlStr);
                            API.DataBase.PlayerEXP[ev.Player.UserId] = xp;
                            API.DataBase.PlayerLVL[ev.Player.UserId] = LVL;
                            ev.Player.CustomName = string.Format("[Lv.{0}]{1}", LVL, ev.Player.Nickname);
                            // The stored nickname is refreshed so the row follows name changes.
                            string nickNameSql = "UPDATE " + Plugin.Instance.Config.XPTables + " SET NickName=@NickName WHERE UserID=@UserID";

                            API.DataBase.UpdateData(nickNameSql, new MySqlParameter("@NickName", ev.Player.Nickname), new MySqlParameter("@UserID", ev.Player.UserId));
                        }
                        else
                        {
                            // A first-time player gets a row with level 0 and XP 0, and matching
                            // cache entries below.
                            string insertSql = "INSERT INTO " + Plugin.Instance.Config.XPTables + " (UserID,NickName,LVL,XP) VALUES (@UserID,@NickName,0,0);";
                            API.DataBase.UpdateData(insertSql, new MySqlParameter("@UserID", ev.Player.UserId), new MySqlParameter("@NickName", ev.Player.Nickname));
                            API.DataBase.PlayerLVL[ev.Player.UserId] = 0;
                            API.DataBase.PlayerEXP[ev.Player.UserId] = 0;
                            Timing.CallDelayed(3f, () =>
                            {
                                LVL = API.DataBase.PlayerLVL[ev.Player.UserId];
                                ev.Player.CustomName = string.Format("[Lv.{0}]{1}",LVL,ev.Player.Nickname);
                            });
                        }

                        // Runs in both branches: after three seconds the prefix is applied again
                        // from the cached level, which by then includes any level recomputed by
                        // AddExp.
                        Timing.CallDelayed(3f, () =>
                        {
                            ev.Player.CustomName = string.Format("[Lv.{0}]{1}", API.DataBase.PlayerLVL[ev.Player.UserId], ev.Player.Nickname);
                        });
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }

                }
            }
        }
        public void OnPlayerLeft(LeftEventArgs ev)
        {
            if (ev.Player != null)
            {
                int xp;
                // TryGetValue leaves xp at 0 when the player has no cached entry.
                API.DataBase.PlayerEXP.TryGetValue(ev.Player.UserId, out xp);
                int lvl;
                if (API.DataBase.PlayerEXP.TryGetValue(ev.Player.UserId, out lvl))
                {
                    lvl = API.DataBase.PlayerLVL[ev.Player.UserId];
                }

                try
                {
                    if ((ev.Player != null || ev.Player.IsVerified) || ev.Player.UserId != null)
                    {
                        string sql = "SELECT * FROM " + Plugin.Instance.Config.XPTables + " WHERE UserID=@UserID;";

                        // The row is re-read to confirm it exists before writing to it.
                        System.Data.DataTable data = API.DataBase.ReadData(sql, new MySqlParameter("@UserID", ev.Player.UserId));
                        //更新昵称
                        if (data.Rows.Count > 0 && API.DataBase.PlayerEXP.ContainsKey(ev.Player.UserId))
                        {
                            // The row is written back only when it exists and the cache holds the
                            // player. A player whose load failed therefore does not overwrite
                            // stored values with zeros.
                            string updateSql = String.Format(@"UPDATE {0} SET NickName=@NickName,XP=@XP,LVL=@LVL WHERE UserID=@UserID;", Plugin.Instance.Config.XPTables);
                            API.DataBase.UpdateData(updateSql, new MySqlParameter("@NickName", ev.Player.Nickname), new MySqlParameter("@XP", xp), new MySqlParameter("@LVL", lvl), new MySqlParameter("@UserID", ev.Player.UserId));
                            Log.Info("已经上传玩家" + ev.Player.Nickname + "的经验数据至数据库");
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            }
        }

        public void Handcuffing(HandcuffingEventArgs ev)
        {
            // The cuffer is recorded for Class-D targets; the next check does the same for
            // Scientist targets.
            if (ev.Target != null && ev.Player != null && ev.Target.Role.Type == PlayerRoles.RoleTypeId.ClassD)
            {
                cuffingPlayer[ev.Target] = ev.Player;
            }
            if (ev.Target.Role.Type == PlayerRoles.RoleTypeId.Scientist)
            {
                cuffingPlayer[ev.Target] = ev.Player;
            }
        }

        public void Escaping(EscapingEventArgs ev)
        {
            if (ev.Player == null)
            {
                return;
            }
            else
            {
                // An uncuffed Facility Guard is forced to escape as an NTF Specialist, so the
                // allowed-escape award below applies to them too.
                if (ev.Player.Role.Type == PlayerRoles.RoleTypeId.FacilityGuard && !ev.Player.IsCuffed)
                {
                    ev.IsAllowed = true;
                    ev.NewRole = PlayerRoles.RoleTypeId.NtfSpecialist;
                }
                // Every allowed escape gives the escaper a base of 20, for example 40 with
                // OverrideExp 2.
                if (ev.IsAllowed)
                {
                    API.DataBase.AddExp(ev.Player, 20);

                }
                if (ev.Player.IsCuffed)
                {
                    // The recorded cuffer gets a base of 20, and the entry is removed so each
                    // escape credits the cuffer only once.
                    if (cuffingPlayer.ContainsKey(ev.Player))
                    {
                        API.DataBase.AddExp(cuffingPlayer[ev.Player], 20);
                        cuffingPlayer.Remove(ev.Player);
                    }
                }
            }
        }
        public void PlayerEnterPocket(EnteringPocketDimensionEventArgs ev)
        {
            // SCP-106 gets a base of 5 for each player sent into the pocket dimension.
            if (ev.Player != null && ev.Scp106 != null)
            {
                API.DataBase.AddExp(ev.Scp106, 5);
            }
        }

        public void GainingExperience(Exiled.Events.EventArgs.Scp079.GainingExperienceEventArgs ev)
        {
            // Only 079 experience of the Terminated type gives a base of 15.
            if (ev.GainType == PlayerRoles.PlayableScps.Scp079.Scp079HudTranslation.Terminated)
            {
                API.DataBase.AddExp(ev.Player, 15);
            }
        }
        public void PlayerDieInPocket(FailingEscapePocketDimensionEventArgs ev)
        {
            if (ev.Player != null)
            {
                // Every player in the SCP-106 role gets a base of 5, so with two such players each
                // is credited once.
                foreach (var item in Player.List.Where(x => x.Role.Type == PlayerRoles.RoleTypeId.Scp106 && x != null))
                {
                    API.DataBase.AddExp(item, 5);
                }

            }
        }

        public void Scp049Attacking(Exiled.Events.EventArgs.Scp049.AttackingEventArgs ev)
        {
            if (ev.Player != null && ev.Target != null)
            {
            }
        }

        /// <summary>
        /// SCP-106 kills earn nothing here; SCP-106 is credited only through the pocket dimension
        /// handlers.
        /// </summary>
        public void Dying(DyingEventArgs ev)
        {
            if (ev.Player != null && ev.Attacker != null)
            {
                if (ev.Attacker.Role.Type != PlayerRoles.RoleTypeId.Scp106)
                {
                    // Humans and SCPs are exclusive, and SCP-049-2 is excluded wherever the other
                    // branches match an SCP. A kill therefore matches at most one branch: human on
                    // human 5, human on SCP 30, SCP-049-2 on human 15, human on SCP-049-2 20, and
                    // other SCPs on a human 5.
                    if (ev.Attacker.IsHuman && ev.Player.IsHuman)
                    {
                        API.DataBase.AddExp(ev.Attacker, 5);
                    }
                    if (ev.Attacker.IsHuman && ev.Player.IsScp && ev.Player.Role.Type != PlayerRoles.RoleTypeId.Scp0492)
                    {
                        API.DataBase.AddExp(ev.Attacker, 30);
                    }
                    if (ev.Attacker.Role.Type == PlayerRoles.RoleTypeId.Scp0492 && ev.Player.IsHuman)
                    {
                        API.DataBase.AddExp(ev.Attacker, 15);
                    }
                    if (ev.Attacker.IsHuman && ev.Player.Role.Type == PlayerRoles.RoleTypeId.Scp0492)
                    {
                        API.DataBase.AddExp(ev.Attacker, 20);
                    }
                    if (ev.Attacker.IsScp && ev.Attacker.Role.Type != PlayerRoles.RoleTypeId.Scp0492 && ev.Player.IsHuman)
                    {
                        API.DataBase.AddExp(ev.Attacker, 5);
                    }
                }
            }
        }
    }
}
