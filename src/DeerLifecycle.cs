/*
 * Runs a tamed deer on the server. Each frame, Update claims network ownership, steers a rider or
 * drops one who has gone idle, and drains or refills stamina. Once per accumulated second it also
 * ages fawns and counts down pregnancy. Client actions arrive through Handle, which checks
 * ownership rules before petting, renaming, toggling follow or mounting. State lives in the deer's
 * ZDO under the keys below: UpdateBreeding pairs eligible deer through it, GiveBirth spawns the
 * fawn from it, and Describe builds hover text from it.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FehuMounts;

internal sealed class DeerLifecycle : MonoBehaviour
{
    internal const string RiderKey = "FehuMounts_RiderID";
    internal const string StaminaKey = "FehuMounts_MountStamina";
    internal const string NameKey = "FehuMounts.Name";
    private const string FawnKey = "FehuMounts.Fawn";
    private const string AgeKey = "FehuMounts.Age";
    private const string PregnancyKey = "FehuMounts.PregnancyRemaining";
    private const string ChildStarsKey = "FehuMounts.ChildStars";

    private ZNetView _view;
    private Character _deer;
    private Tameable _tameable;
    private AnimalAI _ai;
    private Vector3 _rideDirection;
    private bool _running;
    private float _lastInput;
    /// <summary>
    /// Starts ten seconds in the past so the five-second pet cooldown in Handle cannot block the
    /// first pet.
    /// </summary>
    private float _lastPet = -10f;
    private float _elapsed;
    /// <summary>
    /// A negative value means not yet loaded; Update reads the stored ZDO value the first time it
    /// needs stamina.
    /// </summary>
    private float _stamina = -1f;
    private float _nextPublish;
    private long _previousRider;
    private bool _sessionInitialized;
    private float _baseSpeed;
    private float _baseWalkSpeed;
    private float _baseRunSpeed;
    private ZDOID _registeredId;
    private bool _registeredObject;
    /// <summary>
    /// Holds ZDO ids of deer whose component runs on the server, added on the first server Update
    /// and removed in OnDisable.
    /// </summary>
    internal static readonly HashSet<ZDOID> ServerObjects = new();

    internal static bool IsFawn(ZNetView view)
    {
        return view != null && view.IsValid()
            && view.GetZDO().GetBool(FawnKey, false);
    }

    internal static bool HasRider(Character deer)
    {
        var view = deer.GetComponent<ZNetView>();
        return view != null && view.IsValid()
            && view.GetZDO().GetLong(RiderKey, 0L) != 0L;
    }

    internal static float LoyaltyBonus(Character deer)
    {
        var view = deer.GetComponent<ZNetView>();
        var score = view != null && view.IsValid()
            ? view.GetZDO().GetInt("FehuMounts_Loyalty", 0) : 0;
        // Maps the stored loyalty score to a speed factor in steps; for example 65 gives 1.10 and
        // 29 gives no bonus.
        return score >= 90 ? 1.15f : score >= 60 ? 1.10f : score >= 30 ? 1.05f : 1f;
    }

    /// <summary>
    /// Looked up once by reflection because MoveTo is not public; when the lookup fails, WalkTo
    /// just stops the deer.
    /// </summary>
    private static readonly MethodInfo MoveToMethod = typeof(BaseAI)
        .GetMethod("MoveTo", BindingFlags.Instance | BindingFlags.NonPublic);

    internal static void WalkTo(AnimalAI ai, Vector3 position, bool run)
    {
        if (MoveToMethod == null)
        {
            ai.StopMoving();
            return;
        }
        MoveToMethod.Invoke(ai, new object[] { 0.25f, position, 1.5f, run });
    }

    private void Awake()
    {
        _view = GetComponent<ZNetView>();
        _deer = GetComponent<Character>();
        _tameable = GetComponent<Tameable>();
        _ai = GetComponent<AnimalAI>();
        if (_deer != null)
        {
            // Captured before any riding changes them, so Dismount can put the original speeds
            // back.
            _baseSpeed = _deer.m_speed;
            _baseWalkSpeed = _deer.m_walkSpeed;
            _baseRunSpeed = _deer.m_runSpeed;
        }
    }

    private void Update()
    {
        // Only the server simulates deer; clients return here and act only through requests.
        if (!DeerNetwork.IsServer || _view == null || !_view.IsValid()
            || _deer == null || _ai == null)
            return;
        if (_tameable == null) _tameable = GetComponent<Tameable>();
        if (_tameable == null) return;
        if (!_registeredObject)
        {
            _registeredId = _view.GetZDO().m_uid;
            ServerObjects.Add(_registeredId);
            _registeredObject = true;
        }
        // Ownership is claimed and the frame is skipped, so simulation resumes on a later frame
        // once this peer owns the ZDO it writes to.
        if (!_view.IsOwner()) { _view.ClaimOwnership(); return; }

        var zdo = _view.GetZDO();
        // On the first owned frame any rider saved in the ZDO is cleared, so a deer does not
        // resume with a stale rider.
        if (!_sessionInitialized) { _sessionInitialized = true; zdo.Set(RiderKey, 0L); }
        if (Plugin.IsFehuTamed(_view, _tameable) && !_deer.IsTamed())
            _deer.SetTamed(true);
        var riderId = zdo.GetLong(RiderKey, 0L);
        // A change of rider resets steering and the input clock, so the new rider starts from a
        // standstill with the full 1.5-second grace.
        if (riderId != _previousRider)
        {
            _rideDirection = Vector3.zero;
            _lastInput = Time.time;
            _previousRider = riderId;
        }

        if (riderId != 0L)
        {
            var rider = Player.GetPlayer(riderId);
            // The rider is dropped if the player is gone or dead, has sent no input for over 1.5
            // seconds, riding is disabled, or the deer is a fawn.
            if (rider == null || rider.IsDead()
                || Time.time - _lastInput > 1.5f
                || !Plugin.EnableDeerRiding.Value || IsFawn(_view))
                Dismount();
            else
            {
                if (_stamina < 0f) _stamina = zdo.GetFloat(StaminaKey,
                    MaxStamina(_deer));
                // Sprinting needs the run flag, stamina left and a real steering direction; an
                // empty tank falls back to walking.
                var sprinting = _running && _stamina > 0f
                    && _rideDirection.sqrMagnitude > .01f;
                // The star and loyalty bonuses apply to the riding speeds.
                var bonus = DeerRules.SpeedMultiplier(_deer.GetLevel() - 1)
                    * LoyaltyBonus(_deer);
                // At level 5 (4 stars) with loyalty 65 the bonus is 1.25 × 1.10 = 1.375, so a
                // WalkSpeed of 5 becomes 6.875 and a RunSpeed of 10 becomes 13.75.
                _deer.m_speed = DeerSettings.WalkSpeed.Value * bonus;
                _deer.m_walkSpeed = DeerSettings.WalkSpeed.Value * bonus;
                _deer.m_runSpeed = DeerSettings.RunSpeed.Value * bonus;
                if (_rideDirection.sqrMagnitude > .01f)
                    _ai.MoveTowards(_rideDirection, sprinting);
                else _ai.StopMoving();
                _deer.SetRun(sprinting);
                _stamina = DeerRules.Stamina(_stamina, MaxStamina(_deer),
                    Time.deltaTime, sprinting, _deer.GetLevel() - 1);
            }
        }
        else
        {
            // Without a rider, stamina only regenerates, so the published value climbs back to the
            // maximum.
            if (_stamina < 0f) _stamina = zdo.GetFloat(StaminaKey,
                MaxStamina(_deer));
            _stamina = DeerRules.Stamina(_stamina, MaxStamina(_deer),
                Time.deltaTime, false, _deer.GetLevel() - 1);
        }
        // Stamina is written to the ZDO at most every 0.25 seconds, which limits network updates
        // while keeping readers close to current.
        if (Time.time >= _nextPublish)
        {
            _nextPublish = Time.time + .25f;
            zdo.Set(StaminaKey, _stamina);
        }

        // The slower timers below work on batches of at least one second; the whole elapsed amount
        // is applied at once, so no time is lost between checks.
        _elapsed += Time.deltaTime;
        if (_elapsed < 1f) return;
        var seconds = _elapsed;
        _elapsed = 0f;

        if (IsFawn(_view))
        {
            var age = zdo.GetFloat(AgeKey, 0f) + seconds;
            zdo.Set(AgeKey, age);
            // Reaching GrowthSeconds clears the fawn flag and plays the tamed effect; with the
            // default 2000 this takes about 33 minutes of server-simulated time.
            if (age >= DeerSettings.GrowthSeconds.Value)
            {
                zdo.Set(FawnKey, false);
                _tameable.m_tamedEffect.Create(transform.position,
                    transform.rotation, transform);
            }
        }

        var remaining = zdo.GetFloat(PregnancyKey, 0f);
        // This is only the countdown; the birth itself happens in UpdateBreeding once
        // PregnancyRemaining has reached its 0.001 floor.
        if (remaining > 0f && Plugin.EnableDeerBreeding.Value)
            zdo.Set(PregnancyKey, DeerRules.PregnancyRemaining(remaining,
                seconds));
    }

    private void OnDisable()
    {
        if (_registeredObject) ServerObjects.Remove(_registeredId);
        _registeredObject = false;
    }

    /// <summary>
    /// Runs on the server for a request that DeerNetwork.Receive has already screened; an untamed
    /// deer ignores every action.
    /// </summary>
    internal void Handle(Player player, string action, string text,
        Vector3 direction, bool run)
    {
        var zdo = _view.GetZDO();
        var playerId = player.GetPlayerID();
        var ownerId = Plugin.GetOwnerId(_view);
        if (!Plugin.IsFehuTamed(_view, _tameable)) return;
        var riderId = zdo.GetLong(RiderKey, 0L);
        if (action == "input")
        {
            // Input is accepted only from the current rider and only with finite components, so
            // NaN or infinite vectors never reach movement.
            if (riderId != playerId || !DeerRules.IsFinite(direction.x)
                || !DeerRules.IsFinite(direction.y)
                || !DeerRules.IsFinite(direction.z))
                return;
            // The vector is flattened to the ground plane and capped at length 1, so a longer
            // vector cannot push the deer faster.
            direction.y = 0f;
            _rideDirection = Vector3.ClampMagnitude(direction, 1f);
            _running = run;
            _lastInput = Time.time;
            return;
        }
        if (action == "dismount")
        {
            if (riderId == playerId) Dismount();
            return;
        }
        if (action != "pet" && action != "rename" && action != "follow"
            && action != "ride")
            return;
        // Riding skips the owner check when OnlyOwnerCanRide is off, and following skips it when
        // OnlyOwnerCommands is off; every other case needs MayUse, meaning the deer is unowned or
        // owned by this player.
        if (!((action == "ride" && !Plugin.OnlyOwnerCanRide.Value)
            || (action == "follow" && !Plugin.OnlyOwnerCommands.Value))
            && !DeerRules.MayUse(ownerId, playerId))
            return;
        // An unowned deer is claimed by the first player whose action gets this far, including a
        // ride or follow that bypassed the owner check.
        if (ownerId == 0L)
        {
            zdo.Set(Plugin.OwnerHash, playerId);
            zdo.Set(Plugin.OwnerNameHash, player.GetPlayerName());
        }

        if (action == "pet")
        {
            // Petting counts at most once per five seconds per deer, and each counted pet adds 2
            // loyalty.
            if (Time.time - _lastPet < 5f) return;
            _lastPet = Time.time;
            GetComponent<DeerLoyaltyController>()?.AddLoyalty(2);
            _tameable.m_petEffect.Create(transform.position,
                transform.rotation, transform);
        }
        else if (action == "rename")
        {
            var name = DeerRules.CleanName(text);
            zdo.Set(NameKey, name);
            zdo.Set(ZDOVars.s_tamedName, name);
        }
        else if (action == "follow")
        {
            // Follow cannot be toggled while the deer is ridden; each toggle also stores the
            // current spot as the stay position.
            if (riderId != 0L) return;
            var follow = !zdo.GetBool(Plugin.FollowHash, false);
            zdo.Set(Plugin.FollowHash, follow);
            zdo.Set(Plugin.StayPositionHash, transform.position);
        }
        else if (action == "ride")
        {
            // Mounting needs a free, grown deer with enough stars; level 3 is 2 stars, which meets
            // a MinStarsToRide of 2.
            if (riderId == 0L && !IsFawn(_view) && Plugin.EnableDeerRiding.Value
                && _deer.GetLevel() - 1 >= Plugin.MinStarsToRide.Value)
            {
                zdo.Set(RiderKey, playerId);
                _rideDirection = Vector3.zero;
                _lastInput = Time.time;
            }
        }
    }

    private void Dismount()
    {
        // Leaves the deer staying where it was dismounted, with follow off and the Awake speeds
        // restored.
        var zdo = _view.GetZDO();
        zdo.Set(RiderKey, 0L);
        zdo.Set(Plugin.FollowHash, false);
        zdo.Set(Plugin.StayPositionHash, transform.position);
        _rideDirection = Vector3.zero;
        _ai.StopMoving();
        _deer.m_speed = _baseSpeed;
        _deer.m_walkSpeed = _baseWalkSpeed;
        _deer.m_runSpeed = _baseRunSpeed;
    }

    internal static int MaxStamina(Character deer)
    {
        var stars = deer.GetLevel() - 1;
        // Stars are level minus one: level 4 is 3 stars and gets 125, and any level of 6 or more
        // gets 160.
        return stars >= 5 ? 160 : stars == 4 ? 140 : stars == 3 ? 125 : 100;
    }

    /// <summary>
    /// Returns early for fawns, non-owners or disabled breeding; a pregnant deer only checks
    /// whether it can give birth, and otherwise the deer looks for a mate.
    /// </summary>
    internal void UpdateBreeding()
    {
        if (!Plugin.EnableDeerBreeding.Value || _view == null
            || !_view.IsValid() || !_view.IsOwner() || _tameable == null
            || IsFawn(_view))
            return;
        var zdo = _view.GetZDO();
        var pregnancy = zdo.GetFloat(PregnancyKey, 0f);
        if (pregnancy > 0f)
        {
            // Birth waits at the 0.001 floor until the nearby count, with pregnancies not counted,
            // is below the cap (at least 2), so crowding delays the fawn rather than cancelling
            // it.
            if (pregnancy <= .001f && DeerRules.CanGiveBirth(
                CountPopulation(false), Plugin.MaxNearbyDeer.Value))
                GiveBirth();
            return;
        }
        // Pregnant deer count twice here, so an expected fawn already takes a slot; with
        // MaxNearbyDeer 6, four deer with one pregnant count as 5 and breeding is still allowed.
        if (!Plugin.EnableDeerBreeding.Value
            || !Plugin.IsFehuTamed(_view, _tameable) || _tameable.IsHungry()
            || Plugin.GetOwnerId(_view) == 0L || CoolingDown(_view)
            || CountPopulation(true) >= Mathf.Max(2,
                Plugin.MaxNearbyDeer.Value)) return;
        var deers = FindObjectsByType<DeerLifecycle>(
            FindObjectsSortMode.None);
        // The first deer that passes every check becomes the mate: same owner, grown, fed, not
        // cooling down or pregnant, and within MateRange, which is floored at 1.
        foreach (var mate in deers)
        {
            if (mate == this || mate._view == null || !mate._view.IsValid()
                || !mate._view.IsOwner() || IsFawn(mate._view)
                || mate._tameable == null
                || !Plugin.IsFehuTamed(mate._view, mate._tameable)
                || mate._tameable.IsHungry()
                || Plugin.GetOwnerId(mate._view) != Plugin.GetOwnerId(_view)
                || CoolingDown(mate._view)
                || mate._view.GetZDO().GetFloat(PregnancyKey, 0f) > 0f
                || Vector3.Distance(transform.position, mate.transform.position)
                    > Mathf.Max(1f, Plugin.MateRange.Value)) continue;
            // The cooldown is stored as an absolute network time in ticks, so a 600-second setting
            // adds 600 × 10,000,000 ticks. Both parents get it, but only this deer becomes
            // pregnant.
            var cooldown = Now() + (long)(Mathf.Max(1f,
                Plugin.BreedingCooldown.Value) * System.TimeSpan.TicksPerSecond);
            zdo.Set(Plugin.BreedingCooldownHash, cooldown);
            mate._view.GetZDO().Set(Plugin.BreedingCooldownHash, cooldown);
            zdo.Set(PregnancyKey, Mathf.Max(1f,
                Plugin.PregnancyDuration.Value));
            // Stars are fixed at conception and stored for GiveBirth; the star cap is clamped to
            // the range 0 to 5.
            var stars = DeerRules.OffspringStars(_deer.GetLevel() - 1,
                mate._deer.GetLevel() - 1, UnityEngine.Random.value,
                Mathf.Clamp(Plugin.MaxDeerStars.Value, 0, 5));
            zdo.Set(ChildStarsKey, stars);
            _tameable.m_sootheEffect.Create(transform.position,
                transform.rotation, transform);
            return;
        }
    }

    /// <summary>
    /// Uses network time rather than Time.time, so cooldowns stored in ZDOs are compared against
    /// the shared world clock.
    /// </summary>
    private static long Now() => ZNet.instance.GetTime().Ticks;

    private static bool CoolingDown(ZNetView view)
    {
        return view.GetZDO().GetLong(Plugin.BreedingCooldownHash, 0L) > Now();
    }

    /// <summary>
    /// Counts every valid deer within NearbyDeerRange of this one, itself included; with
    /// includePregnancy, each pregnant deer adds one more.
    /// </summary>
    private int CountPopulation(bool includePregnancy)
    {
        var result = 0;
        var deers = FindObjectsByType<DeerLifecycle>(
            FindObjectsSortMode.None);
        foreach (var deer in deers)
        {
            if (deer._view == null || !deer._view.IsValid()) continue;
            if (Vector3.Distance(transform.position, deer.transform.position)
                > Mathf.Max(1f, Plugin.NearbyDeerRange.Value)) continue;
            result++;
            if (includePregnancy
                && deer._view.GetZDO().GetFloat(PregnancyKey, 0f) > 0f)
                result++;
        }
        return result;
    }

    private void GiveBirth()
    {
        // If the prefab is missing, the pregnancy stays at its floor and birth is retried on the
        // next call.
        var prefab = ZNetScene.instance.GetPrefab("Deer");
        if (prefab == null) return;
        var child = Instantiate(prefab, transform.position, transform.rotation);
        var childView = child.GetComponent<ZNetView>();
        var childDeer = child.GetComponent<Character>();
        // If this peer cannot write to the spawned object, it is destroyed where possible and the
        // mother stays pregnant for a retry.
        if (childView == null || !childView.IsValid() || !childView.IsOwner()
            || childDeer == null)
        {
            if (childView != null && childView.IsValid() && childView.IsOwner())
                ZNetScene.instance.Destroy(child);
            return;
        }
        var zdo = childView.GetZDO();
        zdo.Set(FawnKey, true);
        zdo.Set(AgeKey, 0f);
        // Level is the stored stars plus one, matching the minus one used for stars elsewhere.
        childDeer.SetLevel(_view.GetZDO().GetInt(ChildStarsKey, 0) + 1);
        Plugin.CompleteTaming(child, Plugin.GetOwnerId(_view),
            _view.GetZDO().GetString(Plugin.OwnerNameHash, ""));
        zdo.Set(ZDOVars.s_tameLastFeeding, Now());
        // Pregnancy is cleared only after the fawn is set up, so a failed spawn stays retryable.
        _view.GetZDO().Set(PregnancyKey, 0f);
        Plugin.Log.LogInfo("[FehuMounts] Fawn born: " + zdo.m_uid);
    }

    internal static string Describe(Character deer, ZNetView view)
    {
        var zdo = view.GetZDO();
        var fallback = IsFawn(view) ? "Fawn" : "Deer";
        var name = DeerRules.CleanName(zdo.GetString(NameKey, ""));
        if (name.Length == 0) name = fallback;
        var stars = System.Math.Max(0, deer.GetLevel() - 1);
        var text = name + " — " + stars + "★";
        var owner = zdo.GetString(Plugin.OwnerNameHash, "");
        if (owner.Length > 0) text += "\nOwner: "
            + DeerRules.CleanName(owner);
        // Growth is shown as a floored percentage: age 1000 of 2000 seconds shows 50%.
        if (IsFawn(view))
            text += "\nGrowing: " + Mathf.FloorToInt(100f * Mathf.Clamp01(
                zdo.GetFloat(AgeKey, 0f)
                / DeerSettings.GrowthSeconds.Value)) + "%";
        text += "\nLoyalty: " + zdo.GetInt("FehuMounts_Loyalty", 0);
        var tameable = deer.GetComponent<Tameable>();
        text += tameable != null && tameable.IsHungry()
            ? " · Hungry" : " · Fed";
        var pregnancy = zdo.GetFloat(PregnancyKey, 0f);
        if (pregnancy > 0f)
            text += "\nExpecting fawn: "
                + Mathf.CeilToInt(pregnancy) + "s";
        text += "\n[E] " + (zdo.GetBool(Plugin.FollowHash, false)
            ? "Stay" : "Follow") + " · [Q] Pet · [R] Rename";
        // The ride hint repeats the fawn, enable and star checks that the ride action in Handle
        // applies.
        if (!IsFawn(view) && Plugin.EnableDeerRiding.Value
            && stars >= Plugin.MinStarsToRide.Value)
            text += "\n[Shift + E] Ride Deer";
        if (Plugin.GetOwnerId(view) == 0L)
            text += "\nFirst owner interaction claims this deer";
        return text;
    }
}
