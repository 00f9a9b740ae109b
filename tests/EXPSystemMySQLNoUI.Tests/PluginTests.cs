/*
 * Drives the plug-in through the stubbed EXILED handlers and checks three outcomes: the experience
 * and level caches in DataBase, the CustomName each Player ends up with, and the serverexp rows
 * read back over MySQL. xUnit builds a new PluginTests for each test, so the constructor enables a
 * fresh Plugin and Dispose disables it again unless the test has already done so. Parallel runs
 * are off because the tests share static state: Player.List, the DataBase dictionaries,
 * Console.Out and one table. Tests that depend on the plug-in's delayed calls sleep past the
 * delay, since the stubbed MEC runs those calls on background threads.
 */
using System;
using System.Data;
using System.IO;
using System.Threading;
using Exiled.API.Features;
using Exiled.Events.EventArgs.Player;
using Exiled.Events.EventArgs.Scp079;
using EXPSystemMySQLNoUI.API;
using MySql.Data.MySqlClient;
using PlayerRoles;
using PlayerRoles.PlayableScps.Scp079;
using Xunit;
using Handlers = Exiled.Events.Handlers;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EXPSystemMySQLNoUI.Tests
{
    // Starts the plug-in as the host does and raises its events, against the MariaDB that .ci/run sets up.
    public class PluginTests : IDisposable
    {
        private readonly Plugin plugin = new Plugin();

        /// <summary>
        /// Static, so it keeps counting across the separate instances; the prefix initializer bumps
        /// it once per test, giving test1-, test2- and so on.
        /// </summary>
        private static int testCount;

        // Delayed calls of earlier tests still run: each test has its own UserIDs.
        private readonly string prefix = "test" + ++testCount + "-";

        private readonly StringWriter log = new StringWriter();

        public PluginTests()
        {
            // Redirected before OnEnabled so that the enable message is captured, and synchronized
            // because delayed calls write from background threads while the test thread writes
            // too.
            Console.SetOut(TextWriter.Synchronized(log));
            plugin.Config.XPUser = "exp";
            plugin.Config.XPPassword = "exp_password";
            plugin.OnEnabled();
            // Raising WaitingForPlayers empties the DataBase caches and the cuff records, as
            // NewRoundClearsCachesAndCuffRecords checks, so entries written by earlier tests do
            // not carry over.
            Handlers.Server.OnWaitingForPlayers();
            Player.List.Clear();
            // Every UserID the tests write starts with the test prefix, so this clears rows left
            // by earlier tests or runs and leaves rows with other UserIDs alone.
            DataBase.UpdateData("DELETE FROM serverexp WHERE UserID LIKE 'test%'");
        }

        public void Dispose()
        {
            // A test that already called OnDisabled leaves Instance null, and this check keeps the
            // plug-in from being disabled a second time.
            if (Plugin.Instance != null)
            {
                plugin.OnDisabled();
            }
        }

        /// <summary>
        /// Only adds the player to Player.List and raises no Verified event, so nothing is loaded
        /// or inserted until a test raises that event itself.
        /// </summary>
        private Player Join(string id, RoleTypeId role, string nickname = "nick")
        {
            var player = new Player(prefix + id, nickname, role);
            Player.List.Add(player);
            return player;
        }

        private static int Exp(Player player) => DataBase.PlayerEXP.TryGetValue(player.UserId, out var xp) ? xp : 0;

        private DataRowCollection Rows(string id) =>
            DataBase.ReadData("SELECT * FROM serverexp WHERE UserID=@UserID", new MySqlParameter("@UserID", prefix + id)).Rows;

        /// <summary>
        /// Seeds a row with the fixed nickname 'old', which lets a test tell whether the plug-in
        /// rewrote the row.
        /// </summary>
        private void Insert(string id, int level, int xp) =>
            DataBase.UpdateData("INSERT INTO serverexp (UserID,NickName,LVL,XP) VALUES (@UserID,'old',@LVL,@XP)",
                new MySqlParameter("@UserID", prefix + id), new MySqlParameter("@LVL", level), new MySqlParameter("@XP", xp));

        [Fact]
        public void EnableSubscribesAndDisableUnsubscribes()
        {
            Assert.Contains("经验系统插件MySQLNoUI已开~By lorrovex", log.ToString());
            Assert.Same(plugin, Plugin.Instance);
            var attacker = Join("1", RoleTypeId.ClassD);
            // From here on the handlers are expected to be unsubscribed, so the kill raised below
            // must leave the attacker with no experience.
            plugin.OnDisabled();
            Assert.Null(Plugin.Instance);
            Handlers.Player.OnDying(new DyingEventArgs { Player = Join("2", RoleTypeId.ClassD), Attacker = attacker });
            Assert.Equal(0, Exp(attacker));
        }

        [Fact]
        public void NewRoundClearsCachesAndCuffRecords()
        {
            var cuffer = Join("1", RoleTypeId.NtfSpecialist);
            var classD = Join("2", RoleTypeId.ClassD);
            Handlers.Player.OnHandcuffing(new HandcuffingEventArgs { Player = cuffer, Target = classD });
            // Raising Handcuffing does not set IsCuffed, so the test sets it, as the host does
            // after raising that event.
            classD.IsCuffed = true;
            DataBase.PlayerEXP["x"] = DataBase.PlayerLVL["x"] = 1;
            DataBase.PlayerNickName["x"] = "nick";
            Handlers.Server.OnWaitingForPlayers();
            Assert.Empty(DataBase.PlayerEXP);
            Assert.Empty(DataBase.PlayerLVL);
            Assert.Empty(DataBase.PlayerNickName);
            Handlers.Player.OnEscaping(new EscapingEventArgs { Player = classD, IsAllowed = true });
            Assert.Equal(0, Exp(cuffer));
        }

        [Fact]
        public void JoinOfKnownUserLoadsLevelAndUpdatesNickName()
        {
            Insert("1", 3, 500);
            var player = Join("1", RoleTypeId.ClassD, "新名字");
            // All three assertions run straight after the event, so the row is read, the name is
            // set and the nickname is written before OnVerified returns.
            Handlers.Player.OnVerified(new VerifiedEventArgs { Player = player });
            Assert.Equal("[Lv.3]新名字", player.CustomName);
            Assert.Equal(500, Exp(player));
            Assert.Equal("新名字", Rows("1")[0]["NickName"]);
        }

        [Fact]
        public void JoinOfNewUserInsertsRowAndEmptyNicknameIsSkipped()
        {
            var player = Join("1", RoleTypeId.ClassD, "new");
            var nameless = Join("2", RoleTypeId.ClassD, "");
            Handlers.Player.OnVerified(new VerifiedEventArgs { Player = player });
            Handlers.Player.OnVerified(new VerifiedEventArgs { Player = nameless });
            // The placeholder name and a new row with level 0 and XP 0 are in place as soon as
            // OnVerified returns, while a player with an empty nickname gets no row at all.
            Assert.Equal("[获取中]new", player.CustomName);
            Assert.Equal(0, (int)Rows("1")[0]["LVL"]);
            Assert.Equal(0, (int)Rows("1")[0]["XP"]);
            Assert.Empty(Rows("2"));
            // Waits past the plug-in's delayed call, so that the placeholder has been replaced by
            // the level read back; the nameless player is never given a name.
            Thread.Sleep(3300);
            Assert.Equal("[Lv.0]new", player.CustomName);
            Assert.Null(nameless.CustomName);
        }

        [Fact]
        public void LeaveWritesBackOnlyLoadedPlayersWithRows()
        {
            Insert("1", 0, 0);
            var player = Join("1", RoleTypeId.ClassD, "leaver");
            var stranger = Join("2", RoleTypeId.ClassD, "stranger");
            Insert("3", 2, 400);
            var uncached = Join("3", RoleTypeId.ClassD, "");
            DataBase.PlayerEXP[player.UserId] = 400;
            DataBase.PlayerLVL[player.UserId] = 2;
            DataBase.PlayerEXP[stranger.UserId] = DataBase.PlayerLVL[stranger.UserId] = 0;
            // Three cases: a cached player with a row is written back with its current name, XP
            // and level; a cached player without a row is neither inserted nor logged; a player
            // with a row but no cache entry leaves the row as seeded, with 'old', 400 and 2.
            Handlers.Player.OnLeft(new LeftEventArgs { Player = player });
            Handlers.Player.OnLeft(new LeftEventArgs { Player = stranger });
            Handlers.Player.OnLeft(new LeftEventArgs { Player = uncached });
            var row = Rows("1")[0];
            Assert.Equal(("leaver", 400, 2), ((string)row["NickName"], (int)row["XP"], (int)row["LVL"]));
            Assert.Empty(Rows("2"));
            Assert.DoesNotContain("已经上传玩家stranger", log.ToString());
            row = Rows("3")[0];
            Assert.Equal(("old", 400, 2), ((string)row["NickName"], (int)row["XP"], (int)row["LVL"]));
        }

        [Fact]
        public void AddExpMultipliesAndLevelsUpASecondLater()
        {
            plugin.Config.OverrideExp = 3;
            var cached = Join("1", RoleTypeId.ClassD, "a");
            var uncached = Join("2", RoleTypeId.ClassD, "b");
            DataBase.PlayerEXP[cached.UserId] = 250;
            // With OverrideExp at 3, 20 becomes 60 and 250 + 60 gives 310; the uncached player
            // starts from 0, so 100 becomes 300.
            DataBase.AddExp(cached, 20);
            DataBase.AddExp(uncached, 100);
            Assert.Equal(310, Exp(cached));
            Assert.Equal(300, Exp(uncached));
            // Levels are recomputed by a delayed call about a second later; both players are
            // expected to reach level 2, yet the uncached player's CustomName stays unset.
            Thread.Sleep(1300);
            Assert.Equal(2, DataBase.PlayerLVL[cached.UserId]);
            Assert.Equal("[Lv.2]a", cached.CustomName);
            Assert.Equal(2, DataBase.PlayerLVL[uncached.UserId]);
            Assert.Null(uncached.CustomName);
        }

        [Theory]
        [InlineData(RoleTypeId.ClassD, RoleTypeId.Scientist, 5)]
        [InlineData(RoleTypeId.NtfSpecialist, RoleTypeId.Scp173, 30)]
        [InlineData(RoleTypeId.Scp0492, RoleTypeId.ClassD, 15)]
        [InlineData(RoleTypeId.FacilityGuard, RoleTypeId.Scp0492, 20)]
        [InlineData(RoleTypeId.Scp049, RoleTypeId.ClassD, 5)]
        [InlineData(RoleTypeId.Scp106, RoleTypeId.ClassD, 0)]
        public void DyingRewardsTheAttacker(RoleTypeId attackerRole, RoleTypeId victimRole, int expected)
        {
            var attacker = Join("1", attackerRole);
            var victim = Join("2", victimRole);
            // A death with no Attacker comes first, and it must neither throw nor change any
            // player's total.
            Handlers.Player.OnDying(new DyingEventArgs { Player = attacker });
            Handlers.Player.OnDying(new DyingEventArgs { Player = victim, Attacker = attacker });
            Assert.Equal(expected, Exp(attacker));
            Assert.Equal(0, Exp(victim));
        }

        [Fact]
        public void EscapingRewardsEscapeeAndCufferOnceAndLetsGuardsOut()
        {
            var cuffer = Join("1", RoleTypeId.NtfSpecialist);
            var classD = Join("2", RoleTypeId.ClassD);
            var scientist = Join("3", RoleTypeId.Scientist);
            var guard = Join("4", RoleTypeId.FacilityGuard);
            var cuffedGuard = Join("5", RoleTypeId.FacilityGuard);
            Handlers.Player.OnHandcuffing(new HandcuffingEventArgs { Player = cuffer, Target = classD });
            Handlers.Player.OnHandcuffing(new HandcuffingEventArgs { Player = cuffer, Target = scientist });
            classD.IsCuffed = scientist.IsCuffed = cuffedGuard.IsCuffed = true;
            // The second escape of classD checks that a repeated escape does not pay out again;
            // the cuffer's 40 covers the two different cuffed escapees.
            Handlers.Player.OnEscaping(new EscapingEventArgs { Player = classD, IsAllowed = true });
            Handlers.Player.OnEscaping(new EscapingEventArgs { Player = classD, IsAllowed = true });
            Handlers.Player.OnEscaping(new EscapingEventArgs { Player = scientist, IsAllowed = true });
            // Neither args object sets IsAllowed or NewRole, so they start as false and ClassD,
            // the enum's first member. The handler must therefore allow the uncuffed guard out as
            // NtfSpecialist itself and leave the cuffed guard blocked.
            var guardEscape = new EscapingEventArgs { Player = guard };
            var cuffedGuardEscape = new EscapingEventArgs { Player = cuffedGuard };
            Handlers.Player.OnEscaping(guardEscape);
            Handlers.Player.OnEscaping(cuffedGuardEscape);
            Assert.Equal((40, 40, 20), (Exp(cuffer), Exp(classD), Exp(scientist)));
            Assert.True(guardEscape.IsAllowed);
            Assert.Equal(RoleTypeId.NtfSpecialist, guardEscape.NewRole);
            Assert.Equal(20, Exp(guard));
            Assert.False(cuffedGuardEscape.IsAllowed);
            Assert.Equal(0, Exp(cuffedGuard));
        }

        [Fact]
        public void PocketDimensionRewardsScp106s()
        {
            var scp106 = Join("1", RoleTypeId.Scp106);
            var other106 = Join("2", RoleTypeId.Scp106);
            var victim = Join("3", RoleTypeId.ClassD);
            // Across the two events, the SCP-106 that caught the victim is expected to get 10, the
            // other SCP-106 5, and the victim nothing.
            Handlers.Player.OnEnteringPocketDimension(new EnteringPocketDimensionEventArgs { Player = victim, Scp106 = scp106 });
            Handlers.Player.OnFailingEscapePocketDimension(new FailingEscapePocketDimensionEventArgs { Player = victim });
            Assert.Equal((10, 5, 0), (Exp(scp106), Exp(other106), Exp(victim)));
        }

        [Fact]
        public void Scp079IsRewardedForTerminationsOnly()
        {
            var scp079 = Join("1", RoleTypeId.Scp079);
            // Only the Terminated gain type pays, 15 per event; an assist leaves the total at 0.
            Handlers.Scp079.OnGainingExperience(new GainingExperienceEventArgs { Player = scp079, GainType = Scp079HudTranslation.TerminationAssist });
            Assert.Equal(0, Exp(scp079));
            Handlers.Scp079.OnGainingExperience(new GainingExperienceEventArgs { Player = scp079, GainType = Scp079HudTranslation.Terminated });
            Assert.Equal(15, Exp(scp079));
        }

        [Fact]
        public void WrongPasswordIsLoggedOnJoin()
        {
            // The password is changed after OnEnabled and still breaks the join, so the
            // credentials are read when a query runs; the failure is logged and the placeholder
            // name stays.
            plugin.Config.XPPassword = "wrong";
            var player = Join("1", RoleTypeId.ClassD);
            Handlers.Player.OnVerified(new VerifiedEventArgs { Player = player });
            Assert.Equal("[获取中]nick", player.CustomName);
            Assert.Contains("[ERROR] MySql.Data.MySqlClient.MySqlException", log.ToString());
        }

        [Fact]
        public void DataBaseRunsParameterisedSql()
        {
            // An apostrophe and non-ASCII text are expected to come back unchanged, since the
            // values are passed as parameters rather than written into the SQL text.
            DataBase.UpdateData("INSERT INTO serverexp (UserID,NickName) VALUES (@UserID,@NickName)",
                new MySqlParameter("@UserID", prefix + "1"), new MySqlParameter("@NickName", "O'Brien 小明"));
            Assert.Equal("O'Brien 小明", Rows("1")[0]["NickName"]);
        }
    }
}
