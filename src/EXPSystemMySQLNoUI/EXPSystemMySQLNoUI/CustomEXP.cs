/*
 * Plugin entry point and its configuration. When the plugin is enabled, it publishes itself
 * through the static Instance and Singleton fields and creates one XpEventHandler. It then
 * subscribes that handler's methods to server, player, SCP-049 and SCP-079 events. When the plugin
 * is disabled, it unsubscribes the same methods and clears the references. Config carries the
 * MySQL connection settings, the table name and the experience multiplier that DataBase and the
 * handler read at call time.
 */
using Exiled.API.Features;
using Exiled.API.Interfaces;
using Exiled.Events.EventArgs.Player;
using Exiled.Events.EventArgs.Server;
using EXPSystemMySQLNoUI.API;
using MEC;
using System.ComponentModel;

using Player = Exiled.Events.Handlers.Player;
using Server = Exiled.Events.Handlers.Server;
using Scp049 = Exiled.Events.Handlers.Scp049;
using Scp079 = Exiled.Events.Handlers.Scp079;


namespace EXPSystemMySQLNoUI
{
    public class Plugin : Plugin<Config> 
    {
        public override string Author { get; } = "lorrovex";
        public override string Name { get; } = "EXPSystemMySQLNoUI";
        /// <summary>
        /// Read by DataBase and XpEventHandler to reach Config; it is null while the plugin is
        /// disabled.
        /// </summary>
        public static Plugin Instance;

        public static Plugin Singleton;

        private XpEventHandler xpEventHandler;

        private DataBase dataBase;

        public override void OnEnabled()
        {
            // The base class runs its own enable logic before this plugin subscribes any handlers.
            base.OnEnabled();
            Log.Info("经验系统插件MySQLNoUI已开~By lorrovex");
            // Set before any subscription, because handlers build connection strings through
            // Plugin.Instance.Config as soon as an event fires.
            Instance = this;
            Singleton = this;


            // One shared handler instance, so its cuffing and kill dictionaries persist across
            // rounds until WaitingForPlayers clears them.
            xpEventHandler = new XpEventHandler();
            dataBase = new DataBase();

            // WaitingForPlayers resets the per-round caches before players start verifying.
            Server.WaitingForPlayers += xpEventHandler.Waitingforplayer;
            Player.Verified += xpEventHandler.Verified;

            Player.Left += xpEventHandler.OnPlayerLeft;

            Player.Escaping += xpEventHandler.Escaping;

            Player.EnteringPocketDimension += xpEventHandler.PlayerEnterPocket;
            Player.FailingEscapePocketDimension += xpEventHandler.PlayerDieInPocket;
            

            Scp049.Attacking += xpEventHandler.Scp049Attacking;

            Player.Dying += xpEventHandler.Dying;

            Player.Handcuffing += xpEventHandler.Handcuffing;

            Scp079.GainingExperience += xpEventHandler.GainingExperience;
        }

        public override void OnDisabled()
        {
            base.OnDisabled();
            // Unsubscribing must use the same handler instance that was subscribed, so this
            // happens before the field is nulled below.
            Server.WaitingForPlayers -= xpEventHandler.Waitingforplayer;
            Player.Verified -= xpEventHandler.Verified;
            Player.Left -= xpEventHandler.OnPlayerLeft;

            Player.Escaping -= xpEventHandler.Escaping;

            Player.EnteringPocketDimension -= xpEventHandler.PlayerEnterPocket;
            Player.FailingEscapePocketDimension -= xpEventHandler.PlayerDieInPocket;

            Scp049.Attacking -= xpEventHandler.Scp049Attacking;

            Player.Dying -= xpEventHandler.Dying;

            Player.Handcuffing -= xpEventHandler.Handcuffing;

            Scp079.GainingExperience -= xpEventHandler.GainingExperience;

            // After this point, any DataBase call would dereference a null Instance.
            Instance = null;
            Singleton = null;

            xpEventHandler = null;
            dataBase = null;
        }
    }
    /// <summary>
    /// Exiled loads these properties from the plugin's config file and shows each Description text
    /// as a comment there.
    /// </summary>
    public class Config : IConfig
    {
        [Description("是否启用经验插件")]
        public bool IsEnabled { get; set; } = true;

        public bool Debug { get; set; } = false;

        [Description("XPSystem-MySql数据库IP")]
        public string XPServer { get; set; } = "127.0.0.1";


        [Description("XPSystem-MySql数据库端口")]
        public string XPPort { get; set; } = "3306";


        [Description("XPSystem-MySql用户名")]
        public string XPUser { get; set; } = "root";


        [Description("XPSystem-MySql数据库密码")]
        public string XPPassword { get; set; } = "YOUR_PASSWORD";


        [Description("XPSystem-MySql数据库名")]
        public string XPDataBase { get; set; } = "slserver";


        /// <summary>
        /// The table name is concatenated into the SQL text rather than passed as a parameter,
        /// because SQL parameters can only carry values.
        /// </summary>
        [Description("XPSystem-MySql经验表名")]
        public string XPTables { get; set; } = "serverexp";

        [Description("经验倍率")]
        public int OverrideExp { get; set; } = 1;


    }
}
