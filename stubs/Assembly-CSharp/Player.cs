// Stand-in for the game's player classes: entities, the player, perks, trinkets and buffs.
using System.Collections.Generic;
using UnityEngine;

public class GameEntity : MonoBehaviour
{
    public bool spawnWithBounds;

    public virtual void Teleport(Vector3 position, Quaternion rotation, bool keepMomentum = false)
    {
        transform.SetPositionAndRotation(position, rotation);
    }
}

public class ENT_Player : GameEntity
{
    public static ENT_Player playerObject;

    public class Hand
    {
        public float gripStrength = 1f;
        public void SetGripStrength(float strength) => gripStrength = strength;
    }

    // Movement in the game's units: velocities are metres / 175 per second.
    private const float UnitsToMetres = 175f;
    // Running at speed 1, in the game's units (4.4 m/s).
    private const float RunUnits = 0.025f;
    public float gravity = -0.06f, dragCoefficient = 0.1f, jumpHeight = 0.48f, airControl = 0.5f;
    private float gravityMult = 1f;
    public float speed = 1f, sprintSpeed = 1.6f, crouchSpeed = 0.5f, swimSpeed = 0.8f;
    public bool noclip;
    public int extraJumps;
    public LayerMask interactMask;
    public LayerMask jumpMask = ~0;
    public CharacterController cCon;
    public Hand[] hands = { new Hand(), new Hand() };
    public List<Perk> perks = new List<Perk>();
    public PlayerBuffs curBuffs = new PlayerBuffs();
    private bool godmode;
    private bool grounded;
    private Vector3 velocity;
    // What the keys hold: the way to run in the player's own space, and sprint.
    public Vector3 moveInput;
    public bool sprintInput;

    // The body, two metres tall, standing on the feet; every move goes through it.
    private void Awake()
    {
        playerObject = this;
        cCon = gameObject.AddComponent<CharacterController>();
        cCon.center = new Vector3(0f, 1f, 0f);
    }

    // Runs on the ground as the keys hold, falls under gravity with drag, and stands on the
    // colliders of jumpMask below the feet; in noclip it flies the way the keys hold.
    private void Update()
    {
        float dt = Time.deltaTime;
        Vector3 run = transform.rotation * moveInput * ((sprintInput ? sprintSpeed : speed) * RunUnits);
        if (noclip) { velocity = Vector3.zero; grounded = false; cCon.Move(run * dt * UnitsToMetres); return; }
        velocity.y += gravity * gravityMult * dt;
        float sp = velocity.magnitude;
        if (sp > 0f) velocity -= velocity / sp * Mathf.Min(dragCoefficient * sp * sp * dt, sp / 2f);
        Vector3 step = velocity * dt * UnitsToMetres;
        grounded = false;
        if (step.y <= 0f)
        {
            float reach = 0.51f - step.y;
            RaycastHit best = default;
            foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.5f, Vector3.down, reach, jumpMask, QueryTriggerInteraction.Ignore))
                if (!hit.collider.transform.IsChildOf(transform) && (best.collider == null || hit.distance < best.distance)) best = hit;
            if (best.collider != null)
            {
                cCon.Move(new Vector3(step.x, best.point.y - transform.position.y, step.z));
                velocity = run;
                grounded = true;
                return;
            }
        }
        cCon.Move(step);
    }

    // Leaves the ground upwards, keeping the running speed.
    public void Jump()
    {
        if (!grounded) return;
        velocity.y = jumpHeight * -gravity;
        grounded = false;
    }

    public override void Teleport(Vector3 position, Quaternion rotation, bool keepMomentum = false)
    {
        base.Teleport(position, rotation, keepMomentum);
        if (!keepMomentum) velocity = Vector3.zero;
    }

    public void Kill(string type)
    {
        if (godmode) return;
        System.Console.Out.WriteLine("[Game] The player died" + (string.IsNullOrEmpty(type) ? "." : " (" + type + ")."));
    }

    public bool GetGodMode() => godmode;
    public void SetGodMode(bool on) => godmode = on;

    public bool IsGrounded(bool strict) => grounded;
    public bool IsHanging() => false;
    public Vector3 GetPlayerUpVector() => transform.up;

    // A push the player then follows: the force is ten times the velocity it gives.
    public void SetDirectionalForce(Vector3 force) => velocity = force * 0.1f;

    public void AddExtraJumpsOneTime(int count) => extraJumps += count;

    public Perk AddPerk(Perk perk, int stackAmount = 1, bool silent = false)
    {
        Perk entry = Object.Instantiate(perk);
        entry.name = perk.name;
        perks.Add(entry);
        return entry;
    }

    public bool HasPerk(string id) => perks.Exists(p => p != null && p.id == id);

    public void RemovePerk(Perk perk, bool removeBindingAnimation = true) => perks.Remove(perk);

    public void RemovePerk(string id)
    {
        int i = perks.FindIndex(p => p != null && p.id == id);
        if (i >= 0) perks.RemoveAt(i);
    }

    // A container with the same id is replaced.
    public void Buff(BuffContainer container)
    {
        curBuffs.RemoveBuffContainer(container.id);
        curBuffs.containers.Add(container);
    }
}

public class PlayerBuffs
{
    public List<BuffContainer> containers = new List<BuffContainer>();
    public BuffContainer GetBuffContainer(string id) => containers.Find(c => c.id == id);
    public void RemoveBuffContainer(string id) => containers.RemoveAll(c => c.id == id);
}

[System.Serializable]
public class BuffContainer
{
    [System.Serializable]
    public class Buff
    {
        public string id;
        public float maxAmount;
    }

    public string id;
    public List<Buff> buffs = new List<Buff>();
    public float loseRate;
    public bool loseRateEffectedByPerks;
    public bool loseOverTime;
}

public class Perk : ScriptableObject
{
    public string id;
    public string title;
}

public class Trinket : ScriptableObject
{
    public string title;
    public List<Item_Object> itemsToGrant = new List<Item_Object>();
    public List<Perk> perksToGrant = new List<Perk>();
}
