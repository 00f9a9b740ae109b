// Stand-in for EXILED, MEC and the game's PlayerRoles types, which no registry serves: only the members that
// EXPSystemMySQLNoUI calls, plus the OnX methods the host (stubs/Server or a test) calls to raise each event.
// It is not the game: a shown name is printed to the console, and no game logic runs.
using System;
using System.Collections.Generic;
using System.Threading;
using Exiled.API.Features;
using Exiled.Events.EventArgs.Player;
using PlayerRoles;

namespace Exiled.API.Interfaces
{
    public interface IConfig
    {
        bool IsEnabled { get; set; }

        bool Debug { get; set; }
    }
}

namespace Exiled.API.Features
{
    public abstract class Plugin<TConfig> where TConfig : Interfaces.IConfig, new()
    {
        public virtual string Name { get; }

        public virtual string Author { get; }

        public TConfig Config { get; } = new TConfig();

        public virtual void OnEnabled()
        {
        }

        public virtual void OnDisabled()
        {
        }
    }

    public static class Log
    {
        public static void Info(object message) => Console.WriteLine("[INFO] " + message);

        public static void Error(object message) => Console.WriteLine("[ERROR] " + message);
    }

    public class Role
    {
        public RoleTypeId Type { get; set; }
    }

    public class Player
    {
        private string customName;

        public Player(string userId, string nickname, RoleTypeId role)
        {
            UserId = userId;
            Nickname = nickname;
            Role.Type = role;
        }

        public static List<Player> List { get; } = new List<Player>();

        public string UserId { get; }

        public string Nickname { get; }

        public Role Role { get; } = new Role();

        public bool IsCuffed { get; set; }

        public bool IsVerified { get; set; }

        public bool IsScp => Role.Type.ToString().StartsWith("Scp");

        public bool IsHuman => !IsScp;

        public string CustomName
        {
            get => customName;
            // Unlike EXILED, where setting CustomName changes the name shown in game, this stub
            // only stores the value and prints it to the console.
            set
            {
                customName = value;
                Console.WriteLine(UserId + " is shown as " + value);
            }
        }
    }
}

namespace MEC
{
    public static class Timing
    {
        // The game runs delayed calls on its one main thread: the host holds this lock while it raises events.
        public static readonly object MainThread = new object();

        /// <summary>
        /// Unlike MEC, whose CallDelayed runs the action on the game's main thread and returns a
        /// CoroutineHandle, this stub returns nothing and starts one background thread per call,
        /// which sleeps, then runs the action under the MainThread lock and logs any exception.
        /// </summary>
        public static void CallDelayed(float delay, Action action)
        {
            new Thread(() =>
            {
                Thread.Sleep(TimeSpan.FromSeconds(delay));
                lock (MainThread)
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                    }
                }
            }) { IsBackground = true }.Start();
        }
    }
}

namespace PlayerRoles
{
    public enum RoleTypeId
    {
        ClassD,
        Scientist,
        FacilityGuard,
        NtfSpecialist,
        ChaosConscript,
        Scp049,
        Scp0492,
        Scp079,
        Scp106,
        Scp173,
    }
}

namespace PlayerRoles.PlayableScps.Scp079
{
    public enum Scp079HudTranslation
    {
        Terminated,
        TerminationAssist,
    }
}

namespace Exiled.Events.EventArgs.Player
{
    public class VerifiedEventArgs
    {
        public API.Features.Player Player { get; set; }
    }

    public class LeftEventArgs
    {
        public API.Features.Player Player { get; set; }
    }

    public class HandcuffingEventArgs
    {
        public API.Features.Player Player { get; set; }

        public API.Features.Player Target { get; set; }
    }

    public class EscapingEventArgs
    {
        public API.Features.Player Player { get; set; }

        public RoleTypeId NewRole { get; set; }

        public bool IsAllowed { get; set; }
    }

    public class EnteringPocketDimensionEventArgs
    {
        public API.Features.Player Player { get; set; }

        public API.Features.Player Scp106 { get; set; }
    }

    public class FailingEscapePocketDimensionEventArgs
    {
        public API.Features.Player Player { get; set; }
    }

    public class DyingEventArgs
    {
        public API.Features.Player Player { get; set; }

        public API.Features.Player Attacker { get; set; }
    }
}

namespace Exiled.Events.EventArgs.Server
{
    public class RoundEndedEventArgs
    {
    }
}

namespace Exiled.Events.EventArgs.Scp049
{
    public class AttackingEventArgs
    {
        public API.Features.Player Player { get; set; }

        public API.Features.Player Target { get; set; }
    }
}

namespace Exiled.Events.EventArgs.Scp079
{
    public class GainingExperienceEventArgs
    {
        public API.Features.Player Player { get; set; }

        public PlayerRoles.PlayableScps.Scp079.Scp079HudTranslation GainType { get; set; }
    }
}

namespace Exiled.Events.Handlers
{
    public static class Server
    {
        public static event Action WaitingForPlayers;

        public static void OnWaitingForPlayers() => WaitingForPlayers?.Invoke();
    }

    public static class Player
    {
        public static event Action<VerifiedEventArgs> Verified;
        public static event Action<LeftEventArgs> Left;
        public static event Action<HandcuffingEventArgs> Handcuffing;
        public static event Action<EscapingEventArgs> Escaping;
        public static event Action<EnteringPocketDimensionEventArgs> EnteringPocketDimension;
        public static event Action<FailingEscapePocketDimensionEventArgs> FailingEscapePocketDimension;
        public static event Action<DyingEventArgs> Dying;

        public static void OnVerified(VerifiedEventArgs ev) => Verified?.Invoke(ev);
        public static void OnLeft(LeftEventArgs ev) => Left?.Invoke(ev);
        public static void OnHandcuffing(HandcuffingEventArgs ev) => Handcuffing?.Invoke(ev);
        public static void OnEscaping(EscapingEventArgs ev) => Escaping?.Invoke(ev);
        public static void OnEnteringPocketDimension(EnteringPocketDimensionEventArgs ev) => EnteringPocketDimension?.Invoke(ev);
        public static void OnFailingEscapePocketDimension(FailingEscapePocketDimensionEventArgs ev) => FailingEscapePocketDimension?.Invoke(ev);
        public static void OnDying(DyingEventArgs ev) => Dying?.Invoke(ev);
    }

    public static class Scp049
    {
        public static event Action<EventArgs.Scp049.AttackingEventArgs> Attacking;

        public static void OnAttacking(EventArgs.Scp049.AttackingEventArgs ev) => Attacking?.Invoke(ev);
    }

    public static class Scp079
    {
        public static event Action<EventArgs.Scp079.GainingExperienceEventArgs> GainingExperience;

        public static void OnGainingExperience(EventArgs.Scp079.GainingExperienceEventArgs ev) => GainingExperience?.Invoke(ev);
    }
}
