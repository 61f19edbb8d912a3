/*
 * Decision functions for taking tamed animals and carts through a portal, working only on flags
 * and measurements the caller supplies. They cover which companions qualify, whether the player
 * may teleport, and whether an arrival should place companions, wait or give up. They also cover
 * where around the player each companion can stand. Next is a per-object state machine, kept in a
 * MoveJob passed by reference and fed a new MoveSight on each call, that gains control of an
 * object, places it and reports whether the move held.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Travel
{
    // The decisions for bringing tamed animals and carts along through a
    // portal, kept free of game objects so they can be tested alone.
    public static class PortalCompanionRules
    {
        public const float Reach = 10f;
        public const float ArriveReach = 6f;
        public const float ArrivalWait = 30f;
        public const float AnswerWait = 8f;
        public const float HitchWait = 5f;
        public const float ThereFor = 1f;
        public const float NothingNewFor = 0.5f;
        public const float AskEvery = 1f;
        public const float WaitFor = 5f;
        public const float Look = 0.5f;
        public const float Quiet = 0.5f;
        public const float Drift = 4f;
        public const float PlayerReach = 12f;
        public const float SpotReach = 8f;
        public const uint DataRoom = 65536u;
        public const ushort OwnerRoom = 64;
        public const float CartLift = 0.15f;
        public const float CartSlope = 1f;

        private static readonly float[] Sides = new float[] { 90f, -90f, 135f, -135f, 45f, -45f, 180f, 0f };
        private static readonly float[] Turns = new float[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f };

        /// <summary>
        /// When this game runs the animal, only the target flag counts. Otherwise the kept name
        /// must match the player's name ordinally and belong to exactly one player, so an empty
        /// name or a name shared by two players never matches.
        /// </summary>
        public static bool Follows(bool runByThisGame, bool isTheTarget, string keptName, string playerName, int playersWithThatName)
        {
            if (runByThisGame)
            {
                return isTheTarget;
            }
            return !string.IsNullOrEmpty(playerName)
                && string.Equals(keptName, playerName, StringComparison.Ordinal)
                && playersWithThatName == 1;
        }

        /// <summary>
        /// A saddle user of zero means nobody, and the rider must be strictly inside the use range.
        /// </summary>
        public static bool Ridden(long saddleUser, float riderDistance, float useRange)
        {
            return saddleUser != 0L && riderDistance < useRange;
        }

        /// <summary>
        /// The checks run in order, so a wrong kind hides the other flags and an animal that is not
        /// yours is never reported as ridden.
        /// </summary>
        public static Stay Animal(bool rightKind, bool kept, bool tamed, bool follows, bool ridden)
        {
            if (!rightKind)
            {
                return Stay.WrongKind;
            }
            if (!kept || !tamed || !follows)
            {
                return Stay.NotYours;
            }
            return ridden ? Stay.Ridden : Stay.None;
        }

        public static bool InReach(float distance)
        {
            return distance <= Reach;
        }

        /// <summary>
        /// None means no cart is involved. Stays leaves the cart behind without stopping the trip,
        /// while Refuse is the verdict MayTeleport treats as blocking.
        /// </summary>
        public static CartVerdict Cart(bool hitched, bool runByThisGame, bool contentsKnown, bool chestInUse, bool loadMayGo)
        {
            if (!hitched)
            {
                return CartVerdict.None;
            }
            if (!runByThisGame || !contentsKnown)
            {
                return CartVerdict.Stays;
            }
            if (!chestInUse && loadMayGo)
            {
                return CartVerdict.Comes;
            }
            return CartVerdict.Refuse;
        }

        public static bool Brings(bool on, bool ownsTheWorld, bool serverAnswers)
        {
            return on && (ownsTheWorld || serverAnswers);
        }

        public static bool MayTeleport(bool bagMayGo, bool brings, CartVerdict cart)
        {
            // Example: with the bag allowed and bringing on, a cart that Stays still allows the
            // trip while Refuse stops it; with bringing off, Refuse is ignored.
            return bagMayGo && (!brings || cart != CartVerdict.Refuse);
        }

        /// <summary>
        /// The hard drops come first, including a NaN wait or one over 30. While the player is
        /// still teleporting, distance is not checked. Only after that does a NaN distance, or one
        /// over 6 to the exit, drop the trip. Without exitReady, the caller waits and asks again.
        /// </summary>
        public static TripStep Arrival(bool on, bool sameWorld, bool samePlayer, bool dead, bool teleporting, float playerToExit, bool exitReady, float waited)
        {
            if (!on || !sameWorld || !samePlayer || dead || float.IsNaN(waited) || waited > ArrivalWait)
            {
                return TripStep.Drop;
            }
            if (teleporting)
            {
                return TripStep.Wait;
            }
            if (float.IsNaN(playerToExit) || playerToExit > ArriveReach)
            {
                return TripStep.Drop;
            }
            return exitReady ? TripStep.Place : TripStep.Wait;
        }

        public static bool ExitKnown(bool ownsTheWorld, float there, float sinceNew)
        {
            // The world owner knows the exit at once. Others must see it present for at least 1
            // with nothing new for at least 0.5.
            return ownsTheWorld || (there >= ThereFor && sinceNew >= NothingNewFor);
        }

        public static bool HandsOver(bool fromServer, bool serverBrings, bool runByThisGame, bool kept, bool animal, bool cart, bool hitched, bool chestInUse)
        {
            // Animals are handed over in any state; carts only when unhitched and with their chest
            // not in use.
            return fromServer && serverBrings && runByThisGame && kept
                && (animal || (cart && !hitched && !chestInUse));
        }

        // A rotation is usable when its quaternion is close to unit length.
        public static bool Usable(float x, float y, float z, float w)
        {
            // Zero and NaN lengths fail, since every comparison with NaN is false. Example: (0, 0,
            // 0, 1) gives 1 and passes.
            float lengthSquared = x * x + y * y + z * z + w * w;
            return lengthSquared > 0.9f && lengthSquared < 1.1f;
        }

        public static Stay Near(bool playerAlive, float playerToExit, float spotToExit)
        {
            // The negated comparisons make a NaN distance count as Far.
            if (!playerAlive || !(playerToExit <= PlayerReach) || !(spotToExit <= SpotReach))
            {
                return Stay.Far;
            }
            return Stay.None;
        }

        /// <summary>
        /// As in Animal, the earlier checks hide the later ones, so an unowned cart is never
        /// reported as in use or hitched.
        /// </summary>
        public static Stay CartMove(bool rightKind, bool kept, bool chestInUse, bool hitched)
        {
            if (!rightKind)
            {
                return Stay.WrongKind;
            }
            if (!kept)
            {
                return Stay.NotYours;
            }
            if (chestInUse)
            {
                return Stay.InUse;
            }
            return hitched ? Stay.Hitched : Stay.None;
        }

        // Too close to the counters' limits to risk another change.
        public static bool Worn(uint data, ushort ownerRevision)
        {
            // Example: data above 4294901759 or an owner revision above 65471 counts as worn.
            return data > uint.MaxValue - DataRoom || ownerRevision > ushort.MaxValue - OwnerRoom;
        }

        /// <summary>
        /// Called repeatedly with the current time; the act returned tells the caller what to do.
        /// The phases run from default through Wait and Look to Over, and once Over every call
        /// returns None. A missing object ends the job as Gone from any earlier phase.
        /// </summary>
        public static MoveAct Next(ref MoveJob job, float now, MoveSight sight)
        {
            if (job.Phase == MovePhase.Over)
            {
                return MoveAct.None;
            }
            if (!sight.Exists)
            {
                return End(ref job, Stay.Gone);
            }

            // On the first call only, a refusal or worn counters end the job at once. Otherwise
            // Wait begins, with Since set one step back so the first Ask is not held off by the
            // AskEvery limit below.
            if (job.Phase == MovePhase.Start)
            {
                if (sight.Refusal != Stay.None)
                {
                    return End(ref job, sight.Refusal);
                }
                if (Worn(sight.Data, sight.OwnerRevision))
                {
                    return End(ref job, Stay.Worn);
                }
                job.Phase = MovePhase.Wait;
                job.Started = now;
                job.Since = now - AskEvery;
            }

            if (job.Phase == MovePhase.Wait)
            {
                // The sender's or another runner's owner revision is remembered when it is not
                // lower than the one held, so GiveBack can tell whether authority came after it.
                if ((sight.Runner == Runner.Sender || sight.Runner == Runner.Other)
                    && sight.OwnerRevision >= job.Held)
                {
                    job.Holder = sight.Owner;
                    job.Held = sight.OwnerRevision;
                }
                // Any runner clears Idle to zero, which marks the quiet timer below as not
                // running.
                if (sight.Runner != Runner.None)
                {
                    job.Idle = 0f;
                }

                if (sight.Runner == Runner.Authority)
                {
                    // Authority with a recorded holder whose revision has not been passed gives
                    // control back and stays in Wait. Otherwise a late refusal ends the job, or
                    // the object is placed and Look begins.
                    if (job.Holder != 0L && sight.OwnerRevision <= job.Held)
                    {
                        return MoveAct.GiveBack;
                    }
                    if (sight.Refusal != Stay.None)
                    {
                        return End(ref job, sight.Refusal);
                    }
                    job.Phase = MovePhase.Look;
                    job.Since = now;
                    return MoveAct.Place;
                }

                // Ends as Busy once more than WaitFor passes since Started. This check follows the
                // authority branch, so authority that arrives at the limit still counts.
                if (now - job.Started > WaitFor)
                {
                    return End(ref job, Stay.Busy);
                }

                if (sight.Runner == Runner.None)
                {
                    // With no runner and no others, the object is taken at once. With others
                    // present, it is taken only after Data stays unchanged for Quiet, and a change
                    // in Data restarts that wait.
                    if (!sight.Others)
                    {
                        return MoveAct.Take;
                    }
                    if (job.Idle <= 0f || job.IdleData != sight.Data)
                    {
                        job.Idle = now;
                        job.IdleData = sight.Data;
                    }
                    return now - job.Idle >= Quiet ? MoveAct.Take : MoveAct.None;
                }

                // A runner that does not answer ends the job; one that answers is asked at most
                // once per AskEvery.
                if (!sight.RunnerAnswers)
                {
                    return End(ref job, Stay.OtherOwner);
                }
                if (now - job.Since < AskEvery)
                {
                    return MoveAct.None;
                }
                job.Since = now;
                return MoveAct.Ask;
            }

            // Look phase: after Look from Place the job ends. Within Drift of the pose, authority gives
            // Give, and a sender runner or a runner at the pose gives Moved; anything else is put
            // back.
            if (now - job.Since < Look)
            {
                return MoveAct.None;
            }

            job.Phase = MovePhase.Over;
            if (sight.FromPose <= Drift)
            {
                if (sight.Runner == Runner.Authority)
                {
                    return MoveAct.Give;
                }
                if (sight.Runner == Runner.Sender || sight.RunnerAtPose)
                {
                    return MoveAct.Moved;
                }
            }
            job.Why = Stay.PutBack;
            return MoveAct.Stayed;
        }

        /// <summary>
        /// Records the reason in Why and always answers Stayed.
        /// </summary>
        private static MoveAct End(ref MoveJob job, Stay why)
        {
            job.Phase = MovePhase.Over;
            job.Why = why;
            return MoveAct.Stayed;
        }

        public static int SideCount => Sides.Length;

        public static float Side(int animal, int attempt)
        {
            // The start index comes from the animal number, wrapped into 0 to 7 even when
            // negative, so different animals try different sides first. Example: animal 10 starts
            // at index 2 (135), and attempt 1 then gives -135; animal -1 starts at index 7 (0).
            int start = (animal % Sides.Length + Sides.Length) % Sides.Length;
            return Sides[(start + attempt) % Sides.Length];
        }

        public static float SideDistance(float radius)
        {
            // Example: radius 2.5 gives 3.5, radius 5 gives 4, and a NaN or negative radius gives
            // 1.
            return 1f + (float.IsNaN(radius) || radius < 0f ? 0f : Math.Min(radius, 3f));
        }

        public static bool GoodSpot(bool clearLine, bool hasGround, float groundY, float playerY, bool bodyFits, bool clearOfCart)
        {
            // The ground must lie within 1 of the player's height, above or below.
            return clearLine && hasGround && bodyFits && clearOfCart && Math.Abs(groundY - playerY) <= 1f;
        }

        // The clearance left between a spot and the nearest spot already taken.
        public static float Room(float x, float z, float reach, List<Taken> taken)
        {
            // An empty list gives positive infinity, and a negative result means the spots
            // overlap. Example: (0, 0) with reach 1 against a spot at (3, 0) with reach 1 leaves
            // 1.
            float room = float.PositiveInfinity;
            foreach (Taken spot in taken)
            {
                float dx = x - spot.X;
                float dz = z - spot.Z;
                room = Math.Min(room, (float)Math.Sqrt(dx * dx + dz * dz) - reach - spot.Reach);
            }
            return room;
        }

        public static int TurnCount => Turns.Length;

        public static float Turn(int attempt)
        {
            // Negative attempts wrap too: -1 maps to index 6, which is -135.
            return Turns[(attempt % Turns.Length + Turns.Length) % Turns.Length];
        }

        public static bool CartGround(bool everyProbeHit, float lowest, float highest, float playerY, out float y)
        {
            // y is set even when the ground is rejected. Example: lowest 10, highest 10.8, player
            // 10.5 passes, since the slope is 0.8, the top is 0.3 above the player and the bottom
            // is 0.5 below, and y becomes 10.95.
            y = highest + CartLift;
            return everyProbeHit
                && highest - lowest <= CartSlope
                && highest - playerY <= 0.6f
                && playerY - lowest <= 1.5f;
        }

        public static bool Hitch(bool came, bool runByThisGame, bool playerAlive, bool playerFree, bool gameAllows)
        {
            return came && runByThisGame && playerAlive && playerFree && gameAllows;
        }

        /// <summary>
        /// A spot already occupied on the ground plane, with Reach as its clearance radius for
        /// Room.
        /// </summary>
        public readonly struct Taken
        {
            public readonly float X;
            public readonly float Z;
            public readonly float Reach;

            public Taken(float x, float z, float reach)
            {
                X = x;
                Z = z;
                Reach = reach;
            }
        }
    }
}
