/*
 * A placed charge counts down its fuse while a ping sprite spins, then the locally owned copy
 * damages the part it sits on through the placer's commands. Disarming instead flings it off,
 * tumbling, falling and shrinking, and destroys it after two seconds without the explosion.
 */
using UnityEngine;
using UnityEngine.Networking;

public class ArmedCharge : Dropable
{
    [SerializeField] float percentHPDamage = 0.1f;
    [SerializeField] int damage;
    public int armorPen;
    public float fuse;
    float timer;
    public ParticleSystem detonationPS;
    public AudioSource disarmSound;
    public AudioSource placementSound;
    public AudioSource detonationSound;
    [SerializeField] projectile pseudoProjectile;

    [SerializeField] float gravity = 1;

    [SerializeField] Vector3 speed = Vector3.zero;
    [SerializeField] GameObject ping;
    [SerializeField] Transform pingSprite;

    bool detonated;
    [SerializeField] AnimationCurve rotationCurve;

    private void Start()
    {
        placementSound.Play();
    }

    bool disarmed;
    public override void Update()
    {
        CheckIfParentAlive();
        timer += Time.deltaTime;
        if (!disarmed) {
            // Spins one full turn over the first fuse-1 seconds, then stops: a 5 s fuse turns 90°
            // per second for 4 s.
            pingSprite.transform.Rotate(0, 0, (fuse - timer) > 1 ? 360 * Time.deltaTime / (fuse - 1) : 0);
            // Only the owning peer detonates, and only once.
            if (timer >= fuse && locallyOwned && !detonated)
                Detonate();
        }
        else {
            transform.Rotate(Time.deltaTime * 600 * rotationCurve.Evaluate(timer), 0,0,Space.Self);
            speed -= Vector3.up * Time.deltaTime * gravity;
            // Lerp clamps, so scale shrinks from 0.4 to 0 between 0.15 and 1.15 s after disarm.
            transform.localScale = Vector3.Lerp(Vector3.one * .4f, Vector3.zero, timer - .15f);
            transform.position += speed * Time.deltaTime;
        }
    }

    void Detonate() {
        detonated = true;
        shipPart hit = (parent).GetComponent<shipPart>();
        // Damage is the larger of the flat value and a share of max HP: maxHp 500 at 0.1 gives 50.
        int reducedDamage = damageManager.ApplyDamageReduction(Mathf.Max(damage, (int)(hit.props.maxHp * percentHPDamage)), 100, hit.props.damageReductionPercent, 1);
        placer.GetComponent<commands>().CmdCleanUpDropable(gameObject);
        placer.GetComponent<commands>().DamagePartWithProjectile(hit, reducedDamage, pseudoProjectile, true);
    }

    private void OnDestroy()
    {
        if (!disarmed) {
            // Unparented so the particles outlive the charge; they are removed after 4 seconds.
            detonationPS.transform.parent = null;
            detonationPS.Play();
            detonationSound.enabled = true;
            detonationSound.Play();
            Destroy(detonationPS.gameObject, 4);
        }
    }
    public void Disarm() {
        disarmSound.Play();
        ping.SetActive(false);
        // Reset so the tumble curve and shrink start from zero.
        timer = 0;
        Destroy(gameObject, 2);
        // Converts the local fling velocity to world space before the charge is reparented.
        speed = transform.TransformDirection(speed);
        transform.parent = transform.parent.root;
        disarmed = true;
    }

    
}
