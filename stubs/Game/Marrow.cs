// Stand-in for BONELAB's own types (the Marrow gun, grip, hand, rig and projectile) and its level loading.
using BoneLib;
using BoneLib.BoneMenu;
using UnityEngine;

namespace SLZ.Marrow;

public sealed class RigManager : Component
{
    internal Transform head = null!;
}

public sealed class Hand : Component
{
    public RigManager manager = null!;
}

public sealed class Grip : Component
{
    internal Hand? hand;

    public Hand? GetHand() => hand;
}

public sealed class Gun : Component
{
    public Transform firePointTransform = null!;
    public Grip triggerGrip = null!;

    // A round leaves the fire point; then BoneLib, which patches this method, raises its hook.
    public void Fire()
    {
        var round = new GameObject("Projectile");
        round.transform.position = firePointTransform.position;
        round.transform.rotation = firePointTransform.rotation;
        round.AddComponent<Rigidbody>().velocity = firePointTransform.forward * Projectile.Speed;
        round.AddComponent<Projectile>();
        Hooking.RaisePostFireGun(this);
    }
}

public sealed class Projectile : MonoBehaviour
{
    internal const float Speed = 100f;
    private const float Range = 30f;
    private float flown;

    public bool isFinished { get; private set; }

    // Physics steps at a fixed 60 Hz; a round that has flown its range finishes, then goes.
    protected internal override void Update()
    {
        if (isFinished)
        {
            Destroy(gameObject);
            return;
        }
        Vector3 step = GetComponent<Rigidbody>()!.velocity * (1f / 60f);
        transform.position += step;
        flown += step.magnitude;
        isFinished = flown >= Range;
    }
}

public static class Level
{
    // The local player stands at the origin aiming along +z; BoneLib then finds its rig and readies BoneMenu.
    public static Gun Load()
    {
        Gun gun = SpawnRig(new Vector3(0f, 1.6f, 0f), new Vector3(0f, 0f, 1f));
        Player.RigManager = gun.triggerGrip.GetHand()!.manager;
        Player.Head = Player.RigManager.head;
        Menu.Ready();
        return gun;
    }

    // A player's rig with a hand holding a gun whose fire point is just ahead of the head, along the aim.
    public static Gun SpawnRig(Vector3 headPosition, Vector3 aim)
    {
        RigManager rig = new GameObject("[RigManager]").AddComponent<RigManager>();
        rig.head = new GameObject("Head").transform;
        rig.head.position = headPosition;
        Hand hand = new GameObject("Hand").AddComponent<Hand>();
        hand.manager = rig;
        Gun gun = new GameObject("Gun").AddComponent<Gun>();
        gun.triggerGrip = gun.gameObject.AddComponent<Grip>();
        gun.triggerGrip.hand = hand;
        gun.firePointTransform = new GameObject("FirePoint").transform;
        gun.transform.AddChild(gun.firePointTransform);
        gun.firePointTransform.position = headPosition + aim.normalized * 0.5f + new Vector3(0f, -0.2f, 0f);
        gun.firePointTransform.rotation = Quaternion.LookRotation(aim);
        return gun;
    }
}
