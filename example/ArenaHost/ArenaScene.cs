/*
 * Builds the whole arena at run time: it creates GameObjects, adds the arena's components and
 * fills their public fields with references to one another, so each script starts with its
 * references already set. Make underlies every object, Ui and Bar build UI pieces on it, and Cape
 * adds the spring-bone rig. Glowing and Silence supply the placeholder materials and clips. Build
 * runs top to bottom: floor and lava, player, boss and fireball, the Game object with camera and
 * HUD, then audio. Later steps read objects made earlier, such as the boss position that aims
 * IntroStart.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

/// <summary>
/// The arena scene, made in code with the real classes and wired as the scene would wire them.
/// The art is blank placeholders: boxes with no mesh, silent clips, plain materials.
/// </summary>
public static class ArenaScene
{
    /// <summary>
    /// Each name becomes one ArenaAudio.Cue in Build, in this order, holding a single silent
    /// quarter-second clip that carries the same name.
    /// </summary>
    static readonly string[] Events =
    {
        "roar", "intro", "run", "hoof", "gallop", "telegraph", "boss_whoosh", "boss_whoosh_fast", "slam",
        "strike_slam", "strike_light", "hit", "phase2", "shockwave", "fireball_charge", "fireball",
        "fireball_impact", "victory", "victory_stomp", "dead", "boss_fall",
        "swing", "slash", "slash_heavy", "hit_heavy", "dodge", "step", "hit_player", "down",
    };

    /// <summary>
    /// A null parent makes a root object; otherwise localPosition is measured from the parent. A
    /// typeof(RectTransform) among the components gives the object a RectTransform as its
    /// transform.
    /// </summary>
    static GameObject Make(string name, Transform parent, Vector3 localPosition, params Type[] components)
    {
        var go = new GameObject(name, components);
        // With false the new object's identity local rotation and scale stay as they are. With
        // true, a child of the already turned boss would get a local rotation that undoes the
        // boss's turn instead of turning with it.
        go.transform.SetParent(parent, false);
        go.transform.localPosition = localPosition;
        return go;
    }

    static Material Glowing(string name, Color emission)
    {
        // Only the emission colour is set, so every other property keeps the Lit shader's default.
        var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
        m.SetColor("_EmissionColor", emission);
        return m;
    }

    /// <summary>
    /// Listing RectTransform first makes a UI object. When T is RectTransform itself, as for
    /// FillMask and Shimmer, GetComponent hands back that transform.
    /// </summary>
    static T Ui<T>(string name, Transform parent) where T : Component =>
        Make(name, parent, Vector3.zero, typeof(RectTransform), typeof(T)).GetComponent<T>();

    /// <summary>
    /// Mono at 48000 Hz, so the length in samples is seconds × 48000, truncated: 0.25 s gives 12000
    /// and the 4 s music gives 192000.
    /// </summary>
    static AudioClip Silence(string name, float seconds) =>
        AudioClip.Create(name, (int)(seconds * 48000), 1, 48000, false);

    // A three-bone cape hanging off the back of a body, with the body as a capsule to keep it out of.
    static ArenaSpringBones Cape(GameObject owner, Transform body, float height)
    {
        // Every offset scales with height. For the player's 1.8, the spine sits 0.63 up the body,
        // the chest 0.81 above the spine, and the capsule on the spine has radius 0.216 and length
        // 0.81.
        var springs = owner.AddComponent<ArenaSpringBones>();
        var spine = Make("Spine", body, Vector3.up * height * .35f).transform;
        Make("Chest", spine, Vector3.up * height * .45f);
        springs.colliders.Add(new ArenaSpringBones.Capsule { bone = spine, radius = height * .12f, length = height * .45f });
        // Cape1 hangs from the body itself, not the spine, at 0.85 of the height and 0.14 behind
        // it, since −Z is back. For the boss's 3.6 that is (0, 3.06, −0.504).
        Transform bone = Make("Cape1", body, new Vector3(0, height * .85f, -height * .14f)).transform;
        var bones = new[] { bone, null, null };
        // The double assignment makes each new bone the parent of the next. Cape2 and Cape3
        // therefore each hang 0.2 of the height below the one before: 0.36 apart for the player,
        // 0.72 for the boss.
        for (int i = 1; i < 3; i++) bones[i] = bone = Make("Cape" + (i + 1), bone, Vector3.down * height * .2f).transform;
        springs.chains.Add(new ArenaSpringBones.Chain { bones = bones });
        return springs;
    }

    public static void Build()
    {
        var arena = Make("Arena", null, Vector3.zero).transform;
        // A unit box collider scaled to 30 × 1 × 30 and centred half a unit down, so its top face
        // lies at y 0, the height the player and boss are placed at.
        var floor = Make("Arena_Floor", arena, Vector3.down * .5f, typeof(BoxCollider));
        floor.transform.localScale = new Vector3(30, 1, 30);
        var lava = Make("Lava", arena, Vector3.down * .6f, typeof(LavaFlow));
        lava.transform.localScale = new Vector3(80, 1, 80);
        lava.GetComponent<Renderer>().sharedMaterial = Glowing("Lava", new Color(1, .3f, .05f));

        // The player, its model animated, facing the boss.
        var player = Make("Player", null, new Vector3(0, 0, -6)).AddComponent<ArenaPlayer>();
        // The Animator sits on the Model child, not on the Player root. The cape and the corpse
        // probe hang from that same child.
        var model = Make("Model", player.transform, Vector3.zero, typeof(Animator));
        player.anim = model.GetComponent<Animator>();
        player.sword = Make("Sword", player.transform, new Vector3(.4f, 1, .3f)).transform;
        player.corpseProbe = Make("CorpseProbe", model.transform, new Vector3(0, .3f, -.9f)).transform;
        player.arenaFloor = arena;
        player.attackCombos = true;
        player.springs = Cape(player.gameObject, model.transform, 1.8f);

        // The boss, posed procedurally (no Animator), facing the player.
        var boss = Make("Boss", null, new Vector3(0, 0, 5)).AddComponent<ArenaBoss>();
        // LookRotation(back) turns the boss's +Z to −Z, toward the player at z −6. The player
        // keeps identity rotation, so its +Z already faces the boss at z 5. The turn is set before
        // Visual is made, so every boss child inherits it.
        boss.transform.rotation = Quaternion.LookRotation(Vector3.back);
        boss.visual = Make("Visual", boss.transform, Vector3.zero).transform;
        boss.coreRenderer = Make("Core", boss.visual, new Vector3(0, 2, .4f), typeof(Renderer)).GetComponent<Renderer>();
        boss.coreLight = Make("CoreLight", boss.visual, new Vector3(0, 2, .6f), typeof(Light)).GetComponent<Light>();
        boss.runes = Glowing("Runes", new Color(1, .4f, .1f));
        boss.bodyRenderers = new[] { Make("Body", boss.visual, Vector3.up * 1.6f, typeof(Renderer)).GetComponent<Renderer>() };
        boss.castingHand = Make("Hand", boss.visual, new Vector3(.9f, 2.2f, .8f)).transform;
        // These three are roots, not children of the boss, so moving or turning the boss does not
        // carry them.
        boss.warningRing = Make("WarningRing", null, Vector3.zero).transform;
        boss.shockRing = Make("ShockRing", null, Vector3.zero).transform;
        boss.slamDust = Make("SlamDust", null, Vector3.zero, typeof(ParticleSystem)).GetComponent<ParticleSystem>();
        boss.arenaFloor = arena;
        boss.variedStrikes = true;
        boss.run = "Run";
        boss.runSpeed = 5.5f;
        boss.cast = "Cast";
        boss.victory = "Victory";
        boss.hoofWalk = 1.1f;
        boss.hoofRun = 1.6f;
        // The boss cape uses height 3.6, twice the player's, and hangs from Visual rather than
        // from the boss root.
        boss.springs = Cape(boss.gameObject, boss.visual, 3.6f);
        // The fireball is its own root object, and all five embers start at its origin.
        var fireball = Make("Fireball", null, Vector3.zero).AddComponent<ArenaFireball>();
        fireball.orb = Make("Orb", fireball.transform, Vector3.zero).transform;
        fireball.glow = Make("Glow", fireball.transform, Vector3.zero, typeof(Light)).GetComponent<Light>();
        fireball.embers = new Transform[5];
        for (int i = 0; i < fireball.embers.Length; i++)
            fireball.embers[i] = Make("Ember" + i, fireball.transform, Vector3.zero).transform;
        boss.fireball = fireball;

        var game = Make("Game", null, Vector3.zero).AddComponent<ArenaGame>();
        game.player = player;
        game.boss = boss;
        // The camera keeps identity rotation, looking along +Z from behind the player toward the
        // boss.
        game.cam = Make("Main Camera", null, new Vector3(0, 3.4f, -13.5f), typeof(Camera)).GetComponent<Camera>();
        game.introStart = Make("IntroStart", null, new Vector3(-3, 1.6f, -8)).transform;
        // The boss must already be placed. The aim point is 2.4 above the boss origin, (0, 2.4,
        // 5), so the direction from (−3, 1.6, −8) is (3, 0.8, 13).
        game.introStart.rotation = Quaternion.LookRotation(boss.transform.position + Vector3.up * 2.4f - game.introStart.position);

        // The HUD.
        var hud = Make("HUD", null, Vector3.zero, typeof(RectTransform));
        // The name card, result group, vignette and flash are made as roots below, outside HUD, so
        // this CanvasGroup does not reach them.
        game.hud = hud.AddComponent<CanvasGroup>();
        game.bossFill = Ui<Image>("BossFill", hud.transform);
        game.bossTrail = Ui<Image>("BossTrail", hud.transform);
        game.playerFill = Ui<Image>("PlayerFill", hud.transform);
        game.bossBar = Bar("BossBar", hud.transform, 600);
        game.playerBar = Bar("PlayerBar", hud.transform, 300);
        game.playerBar.lowThreshold = .3f;
        game.nameCard = Ui<CanvasGroup>("NameCard", null);
        game.bossName = Ui<Text>("BossName", game.nameCard.transform);
        game.bossName.text = "ZARAKHUL";
        game.resultGroup = Ui<CanvasGroup>("Result", null);
        game.result = Ui<Text>("ResultText", game.resultGroup.transform);
        game.retry = Ui<Text>("RetryText", game.resultGroup.transform);
        game.retry.text = "Press R to try again";
        game.damageVignette = Ui<Image>("DamageVignette", null);
        game.screenFlash = Ui<Image>("ScreenFlash", null);
        game.phase2Volume = Make("Phase2Volume", null, Vector3.zero, typeof(Volume)).GetComponent<Volume>();
        game.inputDisplay = Ui<ArenaInputDisplay>("InputDisplay", hud.transform);
        // Caps and glows are filled in the same index order, so glows[i] is always the child of
        // caps[i]. Every glow is named "Glow" and is told apart only by its parent.
        game.inputDisplay.caps = new Image[7];
        game.inputDisplay.glows = new Image[7];
        for (int i = 0; i < 7; i++)
        {
            game.inputDisplay.caps[i] = Ui<Image>("Cap" + i, game.inputDisplay.transform);
            game.inputDisplay.glows[i] = Ui<Image>("Glow", game.inputDisplay.caps[i].transform);
        }

        var audio = game.gameObject.AddComponent<ArenaAudio>();
        audio.boss = boss;
        audio.player = player;
        audio.cues = Array.ConvertAll(Events, e => new ArenaAudio.Cue { evt = e, clips = new[] { Silence(e, .25f) } });
        audio.ambience = Silence("Ambience", 2);
        audio.music = Silence("Music", 4);
        audio.musicMuffled = 650;
    }

    static ArenaHudBar Bar(string name, Transform parent, float width)
    {
        var bar = Ui<ArenaHudBar>(name, parent);
        bar.width = width;
        bar.height = 14;
        // Ui made the bar with a RectTransform, so the cast yields the bar's own transform rather
        // than null.
        bar.shakeRoot = bar.transform as RectTransform;
        bar.fillMask = Ui<RectTransform>("FillMask", bar.transform);
        // Fill is the only child of FillMask. Trail, Flash, Edge and Shimmer are direct children
        // of the bar, made in that order, and Unity UI draws each later sibling over the earlier
        // ones.
        bar.fill = Ui<Image>("Fill", bar.fillMask);
        bar.trail = Ui<Image>("Trail", bar.transform);
        bar.flash = Ui<Image>("Flash", bar.transform);
        bar.edgeImage = Ui<Image>("Edge", bar.transform);
        bar.edge = bar.edgeImage.rectTransform;
        bar.shimmer = Ui<RectTransform>("Shimmer", bar.transform);
        return bar;
    }
}
