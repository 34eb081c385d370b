/*
 * Plays background music and event sound effects for the blind-box game by watching other game
 * objects rather than being called by them, and builds a volume menu at runtime. Each frame,
 * Update resolves scene references and compares polled values (unboxing state, packaging hit
 * count, inventory balance, cut input) with the values saved on the previous frame. When one
 * changes, it plays a one-shot clip through a single 2D source. Every 0.15 s of unscaled time it
 * also rescans for click sequences and active stickers, subscribing to or unsubscribing from their
 * events. Awake must run first, because it loads the saved volumes and creates the three
 * AudioSources that the per-frame methods use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The static _instance check in Awake keeps one live copy across scene loads; a later copy
/// destroys its own GameObject.
/// </summary>
[DisallowMultipleComponent]
public class BlindBoxAutoAudio : MonoBehaviour
{
    /// <summary>
    /// A set of alternative clips edited in the inspector, with one shared volume. Null entries are
    /// allowed and skipped, and PickRandom avoids repeating the previous clip whenever at least two
    /// valid clips exist.
    /// </summary>
    [Serializable]
    public class AudioClipPool
    {
        public AudioClip[] clips;
        [Range(0f, 1f)] public float volume = 1f;
        /// <summary>
        /// Index into clips of the last clip returned, or -1 before any pick; PickRandom reads it
        /// to avoid an immediate repeat.
        /// </summary>
        [SerializeField] private int _lastIndex = -1;

        /// <summary>
        /// True only if at least one entry is non-null, so an array of all nulls counts as empty;
        /// callers use it to stop music or to skip playback.
        /// </summary>
        public bool HasAnyClips
        {
            get
            {
                if (clips == null || clips.Length == 0) return false;
                for (int i = 0; i < clips.Length; i++)
                {
                    if (clips[i] != null) return true;
                }
                return false;
            }
        }

        public AudioClip PickRandom()
        {
            if (!HasAnyClips) return null;

            // Indices are collected, not clips, so the result can be compared with _lastIndex; for
            // example clips {A, null, B} gives valid {0, 2}.
            List<int> valid = new List<int>();
            for (int i = 0; i < clips.Length; i++)
            {
                if (clips[i] != null) valid.Add(i);
            }

            if (valid.Count == 0) return null;
            // With one valid clip a repeat cannot be avoided, so that clip is returned without
            // drawing.
            if (valid.Count == 1)
            {
                _lastIndex = valid[0];
                return clips[_lastIndex];
            }

            // Starting picked at _lastIndex forces at least one draw, and the loop redraws while
            // it lands on the previous index, giving up after 40 tries. With valid {0, 2} and
            // _lastIndex 2, draws continue until index 0 comes up, so with two clips a repeat has
            // odds of 0.5^40.
            int picked = _lastIndex;
            for (int tries = 0; picked == _lastIndex && tries < 40; tries++)
            {
                picked = valid[UnityEngine.Random.Range(0, valid.Count)];
            }

            if (picked < 0 || picked >= clips.Length || clips[picked] == null)
            {
                picked = valid[0];
            }

            _lastIndex = picked;
            return clips[picked];
        }
    }

    /// <summary>
    /// Keeps this object, and any EventSystem that EnsureEventSystem creates, alive across scene
    /// loads.
    /// </summary>
    [Header("Persistence")]
    [SerializeField] private bool dontDestroyOnLoad = true;

    /// <summary>
    /// When false, no input map is created, so both the menu toggle and the cut-loop check report
    /// "not pressed".
    /// </summary>
    [Header("Input")]
    [SerializeField] private bool useFpInputMap = true;

    [Header("Single background music pool")]
    [Tooltip("Один непрерывный набор фоновой музыки для всей игры.")]
    public AudioClipPool bgMusic = new AudioClipPool();

    /// <summary>
    /// Played on the looping source only while the unboxing state is Packaging and the Cut action
    /// is held.
    /// </summary>
    [Header("Loop SFX")]
    public AudioClipPool packagingCutLoop = new AudioClipPool();

    [Header("General SFX")]
    public AudioClipPool buySuccessSfx = new AudioClipPool();
    public AudioClipPool unboxingEnterSfx = new AudioClipPool();

    [Header("Delivery SFX")]
    [Tooltip("1. Приход посылки.")]
    public AudioClipPool deliverySpawnSfx = new AudioClipPool();
    /// <summary>
    /// Shared by the FloorMove and Lowered delivery cues in HandleDeliveryAudioCue.
    /// </summary>
    [Tooltip("2. Посылка отъезжает по полу. 5. Коробка опустилась.")]
    public AudioClipPool deliveryMoveSfx = new AudioClipPool();
    [Tooltip("3. Посылка прыгает.")]
    public AudioClipPool deliveryHopSfx = new AudioClipPool();
    [Tooltip("4. Посылка заняла позицию в стопке.")]
    public AudioClipPool deliveryLandSfx = new AudioClipPool();

    [Header("Packaging SFX")]
    public AudioClipPool packagingHitForbiddenSfx = new AudioClipPool();
    public AudioClipPool packagingSuccessSfx = new AudioClipPool();
    public AudioClipPool packagingDamagedSfx = new AudioClipPool();

    [Header("Inspect SFX")]
    public AudioClipPool inspectRotateSfx = new AudioClipPool();
    public AudioClipPool stashBoxSfx = new AudioClipPool();
    public AudioClipPool sellBoxSfx = new AudioClipPool();

    /// <summary>
    /// Fallback pools, used only when the sequence's matching override array holds no non-null
    /// clip.
    /// </summary>
    [Header("Sequence defaults")]
    [Tooltip("Дефолтные звуки клика игрока по BoxSide, если в самом BoxSide список пуст.")]
    public AudioClipPool sequencePlayerClickSfx = new AudioClipPool();
    [Tooltip("Дефолтные звуки момента, когда показали капсулу, если в самом BoxSide список пуст.")]
    public AudioClipPool sequenceCapsuleShownSfx = new AudioClipPool();
    [Tooltip("Дефолтные звуки момента, когда капсулу открыли, если в самом BoxSide список пуст.")]
    public AudioClipPool sequenceCapsuleOpenedSfx = new AudioClipPool();

    [Header("Sequence particle SFX")]
    public AudioClipPool capsuleBreakParticlesSfx = new AudioClipPool();
    public AudioClipPool capsuleBreakParticlesExtraSfx = new AudioClipPool();

    [Header("Toy reveal SFX")]
    public AudioClipPool toyRevealSfx = new AudioClipPool();
    public AudioClipPool secretRevealSfx = new AudioClipPool();
    public AudioClipPool shelfToySfx = new AudioClipPool();
    public AudioClipPool sellToySfx = new AudioClipPool();

    [Header("Sticker SFX")]
    public AudioClipPool stickerUnlockSfx = new AudioClipPool();

    /// <summary>
    /// Used only when PlayerPrefs has no stored value; loaded values are clamped to 0..1 either
    /// way.
    /// </summary>
    [Header("Volume defaults")]
    [Range(0f, 1f)] public float defaultMasterVolume = 1f;
    [Range(0f, 1f)] public float defaultMusicVolume = 1f;
    [Range(0f, 1f)] public float defaultSfxVolume = 1f;

    [Header("Menu host")]
    [SerializeField] private bool autoCreateVolumeMenu = true;
    /// <summary>
    /// Either this or menuParentOverride must be set, or the menu is never built and a warning is
    /// logged once.
    /// </summary>
    [SerializeField] private Canvas menuHostCanvas;
    [SerializeField] private RectTransform menuParentOverride;

    [Header("Menu layout")]
    [SerializeField] private Vector2 panelSize = new Vector2(760f, 420f);
    [SerializeField] private Vector2 panelAnchoredPosition = Vector2.zero;

    [Header("Menu visuals")]
    [SerializeField] private Color dimmerColor = new Color(0f, 0f, 0f, 0.42f);
    [SerializeField] private Color panelBackgroundColor = new Color(0.17f, 0.16f, 0.18f, 0.97f);
    [SerializeField] private Sprite panelBackgroundSprite;
    [SerializeField] private bool panelBackgroundPreserveAspect = false;

    [Header("Slider visuals")]
    [SerializeField] private Color sliderTrackColor = new Color(0.26f, 0.24f, 0.28f, 1f);
    [SerializeField] private Color sliderFillColor = new Color(0.70f, 0.83f, 0.74f, 1f);
    [SerializeField] private Color sliderHandleColor = Color.white;
    [SerializeField] private Vector2 sliderHandleSize = new Vector2(30f, 30f);
    [SerializeField] private Sprite sliderTrackSprite;
    [SerializeField] private Sprite sliderFillSprite;
    [SerializeField] private Sprite sliderHandleSprite;
    [SerializeField] private bool preserveHandleAspect = true;

    [Header("Optional custom sources")]
    [SerializeField] private AudioSource musicSource;
    [SerializeField] private AudioSource sfxSource;
    [SerializeField] private AudioSource loopSource;

    /// <summary>
    /// The single live instance; cleared in OnDestroy only by the object that set it.
    /// </summary>
    private static BlindBoxAutoAudio _instance;
    /// <summary>
    /// Sequences whose four audio events currently point at this component. ScanClickSequences
    /// keeps this set in step with the scene so each sequence is subscribed once.
    /// </summary>
    private readonly HashSet<BoxSideClickSequence> _subscribedClickSequences = new HashSet<BoxSideClickSequence>();
    /// <summary>
    /// Instance IDs of stickers that were active at the last scan; an ID not yet in this set
    /// triggers the unlock sound.
    /// </summary>
    private readonly HashSet<int> _knownActiveStickerIds = new HashSet<int>();

    /// <summary>
    /// PlayerPrefs keys for the three slider values, each stored as a float in 0..1.
    /// </summary>
    private const string PrefMaster = "bb_audio_master";
    private const string PrefMusic = "bb_audio_music";
    private const string PrefSfx = "bb_audio_sfx";

    /// <summary>
    /// Lazily cached scene objects; ResolveReferences searches again whenever one becomes null.
    /// </summary>
    private UnboxingController _unboxing;
    private HiddenObjectGameRule _packagingRule;
    private BoxInspectLayer _inspectLayer;
    private PlayerInventory _inventory;
    private DeliveryArea _deliveryArea;

    /// <summary>
    /// The objects whose events are currently subscribed. ResolveReferences compares them with
    /// freshly resolved objects to decide when to unbind the old object and bind the new one.
    /// </summary>
    private HiddenObjectGameRule _boundPackagingRule;
    private BoxInspectLayer _boundInspectLayer;
    private DeliveryArea _boundDeliveryArea;

    /// <summary>
    /// Values from the previous frame, used to detect changes: a state transition, a rising hit
    /// count or a falling balance.
    /// </summary>
    private UnboxingState _lastUnboxingState = UnboxingState.Idle;
    private float _lastBalance;
    private int _lastPackagingHitCount;

    private AudioClip _currentLoopClip;
    /// <summary>
    /// Pool volume captured when the cut loop starts, reapplied each frame while it plays, and
    /// reset to 1 when it stops.
    /// </summary>
    private float _currentLoopPoolVolume = 1f;

    /// <summary>
    /// Snapshot taken on entering ToyReveal. DetectRevealOutcome compares it with the inventory on
    /// the return to Idle to choose between the shelf and sell sounds.
    /// </summary>
    private ToyData _revealToy;
    private int _revealToyCountBefore;
    private float _revealBalanceBefore;
    /// <summary>
    /// Set once stickers present at startup have been recorded, so ScanStickerUnlocks plays sounds
    /// only for stickers that appear later.
    /// </summary>
    private bool _runtimeSeeded;
    private float _nextScanTime;
    /// <summary>
    /// Seconds of unscaled time between the heavier FindObjectsByType scans in Update.
    /// </summary>
    private const float ScanInterval = 0.15f;

    /// <summary>
    /// User volumes in 0..1; the effective volume multiplies master with the channel value.
    /// </summary>
    private float _masterVolume;
    private float _musicVolume;
    private float _sfxVolume;

    private FP_InputMap _inputMap;
    private GameObject _menuRoot;
    private Slider _masterSlider;
    private Slider _musicSlider;
    private Slider _sfxSlider;
    private Text _masterValueText;
    private Text _musicValueText;
    private Text _sfxValueText;
    private bool _menuVisible;
    /// <summary>
    /// Prevents the missing-host warning from being logged on every toggle attempt.
    /// </summary>
    private bool _menuHostWarningShown;

    /// <summary>
    /// Volumes must be loaded before the menu is built, because CreateVolumeMenuIfNeeded ends by
    /// copying them into the sliders.
    /// </summary>
    private void Awake()
    {
        // A duplicate destroys its whole GameObject, including any children, and returns before
        // touching any shared state.
        if (_instance != null && _instance != this)
        {
            Destroy(gameObject);
            return;
        }

        _instance = this;
        if (dontDestroyOnLoad) DontDestroyOnLoad(gameObject);

        LoadVolumePrefs();
        EnsureAudioSources();
        if (useFpInputMap) EnsureInputMap();
        if (autoCreateVolumeMenu) CreateVolumeMenuIfNeeded();
    }

    /// <summary>
    /// Static controller events are subscribed here and removed in OnDisable. The input map is
    /// created if needed before Enable, because the map must exist before it can be enabled.
    /// </summary>
    private void OnEnable()
    {
        UnboxingController.OnUnboxingStarted += HandleUnboxingStarted;
        UnboxingController.OnUnboxingEnded += HandleUnboxingEnded;
        if (useFpInputMap)
        {
            EnsureInputMap();
            _inputMap.Enable();
        }
    }

    /// <summary>
    /// Removes every subscription. Clearing the bound references afterwards means the next
    /// ResolveReferences sees a difference and binds again after a re-enable.
    /// </summary>
    private void OnDisable()
    {
        UnboxingController.OnUnboxingStarted -= HandleUnboxingStarted;
        UnboxingController.OnUnboxingEnded -= HandleUnboxingEnded;
        if (_inputMap != null) _inputMap.Disable();
        UnbindInspectLayer();
        UnbindDeliveryArea();
        _boundInspectLayer = null;
        _boundDeliveryArea = null;
        UnbindAllClickSequences();
    }

    /// <summary>
    /// The input map is disposed here, not in OnDisable, so that disabling and re-enabling can
    /// reuse the same map.
    /// </summary>
    private void OnDestroy()
    {
        if (_instance == this) _instance = null;
        if (_inputMap != null)
        {
            _inputMap.Disable();
            _inputMap.Dispose();
            _inputMap = null;
        }
    }

    /// <summary>
    /// Runs after other objects' Awake. The balance snapshot stops the first Update from treating
    /// the starting balance as a purchase. Seeding stickers silently keeps those already visible
    /// from playing the unlock sound. forcePick starts a fresh track even if one is playing.
    /// </summary>
    private void Start()
    {
        ResolveReferences();
        if (_inventory != null) _lastBalance = _inventory.Balance;
        SeedRuntimeObjectsSilently();
        StartBackgroundMusicIfNeeded(true);
        RefreshAllVolumes();
    }

    /// <summary>
    /// The menu toggle is read first; ResolveReferences must come before the sync calls, because
    /// they read the cached controller, rule and inventory.
    /// </summary>
    private void Update()
    {
        if (IsMenuPressedThisFrame()) ToggleVolumeMenu();

        ResolveReferences();
        MaintainBackgroundMusic();
        SyncStateStingers();
        SyncPackagingHitSfx();
        SyncCutLoop();
        DetectBalanceSpendForBuySfx();

        // Uses unscaled time so the scans continue while Time.timeScale is zero.
        if (Time.unscaledTime >= _nextScanTime)
        {
            _nextScanTime = Time.unscaledTime + ScanInterval;
            SyncInspectHooks();
            ScanClickSequences();
            ScanStickerUnlocks();
        }
    }

    private void EnsureInputMap()
    {
        if (_inputMap == null) _inputMap = new FP_InputMap();
    }

    /// <summary>
    /// WasPerformedThisFrame is true only in the frame the Menu action fires, so holding the key
    /// toggles the menu once.
    /// </summary>
    private bool IsMenuPressedThisFrame()
    {
        if (!useFpInputMap || _inputMap == null) return false;
        return _inputMap.Player.Menu.WasPerformedThisFrame();
    }

    private bool IsCutPressed()
    {
        if (!useFpInputMap || _inputMap == null) return false;
        return _inputMap.Player.Cut.IsPressed();
    }

    /// <summary>
    /// Each cached reference is searched for only while it is null; destroyed Unity objects compare
    /// equal to null, so a replaced object is found again. The packaging rule and the inspect layer
    /// come from the controller's fields, and the scene is searched only when there is no
    /// controller.
    /// </summary>
    private void ResolveReferences()
    {
        if (_unboxing == null) _unboxing = FindAnyObjectByType<UnboxingController>();
        if (_inventory == null) _inventory = FindAnyObjectByType<PlayerInventory>();
        if (_deliveryArea == null) _deliveryArea = FindAnyObjectByType<DeliveryArea>();

        HiddenObjectGameRule nextPackaging = _unboxing != null ? _unboxing.packagingRule : FindAnyObjectByType<HiddenObjectGameRule>();
        // Switching rules resets the hit baseline to the new rule's count, so hits already
        // recorded on it do not play.
        if (_boundPackagingRule != nextPackaging)
        {
            _boundPackagingRule = nextPackaging;
            _packagingRule = nextPackaging;
            _lastPackagingHitCount = _packagingRule != null ? _packagingRule.currentHitCount : 0;
        }

        BoxInspectLayer nextInspect = _unboxing != null ? _unboxing.boxInspectLayer : FindAnyObjectByType<BoxInspectLayer>();
        if (_boundInspectLayer != nextInspect)
        {
            UnbindInspectLayer();
            _boundInspectLayer = nextInspect;
            _inspectLayer = nextInspect;
            BindInspectLayer();
        }

        // _deliveryArea was just resolved above, so this usually takes it; a new area is unbound
        // from the old one first.
        DeliveryArea nextDelivery = _deliveryArea != null ? _deliveryArea : FindAnyObjectByType<DeliveryArea>();
        if (_boundDeliveryArea != nextDelivery)
        {
            UnbindDeliveryArea();
            _boundDeliveryArea = nextDelivery;
            _deliveryArea = nextDelivery;
            BindDeliveryArea();
        }
    }

    /// <summary>
    /// Music is not set to loop, because MaintainBackgroundMusic picks a new track when one ends.
    /// Music and loop volumes start at zero until a clip is started with the effective volume.
    /// </summary>
    private void EnsureAudioSources()
    {
        musicSource = EnsureSource(musicSource, "Music_BG", false);
        sfxSource = EnsureSource(sfxSource, "SFX_2D", false);
        loopSource = EnsureSource(loopSource, "SFX_Loop", true);

        musicSource.playOnAwake = false;
        sfxSource.playOnAwake = false;
        loopSource.playOnAwake = false;

        musicSource.loop = false;
        sfxSource.loop = false;
        loopSource.loop = true;

        musicSource.volume = 0f;
        loopSource.volume = 0f;
    }

    /// <summary>
    /// Reuses a child with the given name before creating one. spatialBlend 0 makes every source
    /// 2D, so its volume does not depend on listener position.
    /// </summary>
    private AudioSource EnsureSource(AudioSource existing, string childName, bool loop)
    {
        if (existing != null)
        {
            existing.loop = loop;
            existing.spatialBlend = 0f;
            return existing;
        }

        Transform child = transform.Find(childName);
        GameObject go = child != null ? child.gameObject : new GameObject(childName);
        go.transform.SetParent(transform, false);

        AudioSource source = go.GetComponent<AudioSource>();
        if (source == null) source = go.AddComponent<AudioSource>();

        source.loop = loop;
        source.spatialBlend = 0f;
        return source;
    }

    /// <summary>
    /// With forcePick true, a new random track replaces one already playing; with false, a playing
    /// clip is left alone.
    /// </summary>
    private void StartBackgroundMusicIfNeeded(bool forcePick)
    {
        if (musicSource == null) return;

        if (bgMusic == null || !bgMusic.HasAnyClips)
        {
            musicSource.Stop();
            musicSource.clip = null;
            return;
        }

        if (!forcePick && musicSource.isPlaying && musicSource.clip != null) return;

        AudioClip picked = bgMusic.PickRandom();
        if (picked == null) return;

        musicSource.clip = picked;
        musicSource.volume = EffectiveMusicVolume();
        musicSource.Play();
    }

    /// <summary>
    /// Runs every frame. Because musicSource.loop is false, isPlaying turns false when a track
    /// ends, and the next call starts another pick from the pool. PickRandom avoids repeating the
    /// same track when the pool has at least two clips.
    /// </summary>
    private void MaintainBackgroundMusic()
    {
        if (musicSource == null) return;

        if (bgMusic == null || !bgMusic.HasAnyClips)
        {
            if (musicSource.isPlaying)
                musicSource.Stop();

            musicSource.clip = null;
            return;
        }

        // While a track plays, its volume is reapplied each frame so slider changes take effect at
        // once.
        if (musicSource.isPlaying) 
        {
            musicSource.volume = EffectiveMusicVolume();
            return;
        }

        AudioClip clip = bgMusic.PickRandom();
        if (clip == null) return;

        musicSource.clip = clip;
        musicSource.volume = EffectiveMusicVolume();
        musicSource.Play();
    }

    /// <summary>
    /// For example, master 0.5 and music 0.8 gives 0.4.
    /// </summary>
    private float EffectiveMusicVolume()
    {
        return Mathf.Clamp01(_masterVolume * _musicVolume);
    }

    private float EffectiveSfxVolume()
    {
        return Mathf.Clamp01(_masterVolume * _sfxVolume);
    }

    /// <summary>
    /// Stored values are clamped because PlayerPrefs may hold numbers outside 0..1.
    /// </summary>
    private void LoadVolumePrefs()
    {
        _masterVolume = PlayerPrefs.GetFloat(PrefMaster, defaultMasterVolume);
        _musicVolume = PlayerPrefs.GetFloat(PrefMusic, defaultMusicVolume);
        _sfxVolume = PlayerPrefs.GetFloat(PrefSfx, defaultSfxVolume);

        _masterVolume = Mathf.Clamp01(_masterVolume);
        _musicVolume = Mathf.Clamp01(_musicVolume);
        _sfxVolume = Mathf.Clamp01(_sfxVolume);
    }

    /// <summary>
    /// Called on every slider change; PlayerPrefs.Save writes to disk each time.
    /// </summary>
    private void SaveVolumePrefs()
    {
        PlayerPrefs.SetFloat(PrefMaster, _masterVolume);
        PlayerPrefs.SetFloat(PrefMusic, _musicVolume);
        PlayerPrefs.SetFloat(PrefSfx, _sfxVolume);
        PlayerPrefs.Save();
    }

    /// <summary>
    /// Stopped sources are set to zero volume; they get their real volume when next started by the
    /// music or loop logic.
    /// </summary>
    private void RefreshAllVolumes()
    {
        if (musicSource != null)
        {
            if (musicSource.isPlaying)
                musicSource.volume = EffectiveMusicVolume();
            else
                musicSource.volume = 0f;
        }

        if (loopSource != null)
        {
            if (loopSource.isPlaying)
                loopSource.volume = EffectiveSfxVolume() * _currentLoopPoolVolume;
            else
                loopSource.volume = 0f;
        }

        UpdateVolumeTexts();
    }

    /// <summary>
    /// Final volume is master × sfx × pool; for example 1 × 0.5 × 0.6 = 0.3. PlayOneShot lets
    /// overlapping effects share one source without cutting each other off.
    /// </summary>
    private void PlaySfx(AudioClipPool pool)
    {
        if (pool == null || !pool.HasAnyClips || sfxSource == null) return;
        AudioClip clip = pool.PickRandom();
        if (clip == null) return;
        sfxSource.PlayOneShot(clip, EffectiveSfxVolume() * Mathf.Clamp01(pool.volume));
    }

    /// <summary>
    /// Used for per-sequence override clips, which have no pool volume, so with the default
    /// localVolume of 1 they are scaled only by master and sfx.
    /// </summary>
    private void PlayRawSfx(AudioClip clip, float localVolume = 1f)
    {
        if (clip == null || sfxSource == null) return;
        sfxSource.PlayOneShot(clip, EffectiveSfxVolume() * Mathf.Clamp01(localVolume));
    }

    /// <summary>
    /// Returns a uniformly random non-null override, or null if there is none; unlike
    /// AudioClipPool, it does not avoid repeats.
    /// </summary>
    private AudioClip PickRandomFromOverrides(AudioClip[] overrides)
    {
        if (overrides == null || overrides.Length == 0) return null;
        List<AudioClip> valid = new List<AudioClip>();
        for (int i = 0; i < overrides.Length; i++)
        {
            if (overrides[i] != null) valid.Add(overrides[i]);
        }
        if (valid.Count == 0) return null;
        return valid[UnityEngine.Random.Range(0, valid.Count)];
    }

    /// <summary>
    /// Acts only on the frame the state changes; a missing controller counts as Idle, so losing the
    /// controller is treated as a transition to Idle.
    /// </summary>
    private void SyncStateStingers()
    {
        UnboxingState current = _unboxing != null ? _unboxing.CurrentState : UnboxingState.Idle;
        if (current == _lastUnboxingState) return;

        // Only a direct ToyReveal to Idle transition judges the reveal outcome, and this runs
        // before the new state's own handling below.
        if (_lastUnboxingState == UnboxingState.ToyReveal && current == UnboxingState.Idle)
            DetectRevealOutcome();

        // Entering Packaging resets the hit baseline so hits from before this session do not play.
        if (current == UnboxingState.Packaging)
        {
            _lastPackagingHitCount = _packagingRule != null ? _packagingRule.currentHitCount : 0;
        }
        else if (current == UnboxingState.BoxInspect)
        {
            // Damaged means hits strictly exceed maxDamageHits: with a max of 2, three hits play
            // the damaged sound and two play the success sound. Without box data or a rule, the
            // success sound plays.
            bool damaged = false;
            if (_unboxing != null && _unboxing.CurrentBoxData != null && _packagingRule != null)
                damaged = _packagingRule.currentHitCount > _unboxing.CurrentBoxData.maxDamageHits;
            PlaySfx(damaged ? packagingDamagedSfx : packagingSuccessSfx);
        }
        else if (current == UnboxingState.ToyReveal)
        {
            // Snapshots the toy, its current count and the balance, so DetectRevealOutcome can
            // later tell whether the toy was shelved or sold.
            _revealToy = _unboxing != null ? _unboxing.CurrentToyData : null;
            _revealToyCountBefore = _inventory != null && _revealToy != null ? _inventory.GetToyCount(_revealToy) : 0;
            _revealBalanceBefore = _inventory != null ? _inventory.Balance : 0f;

            if (_revealToy != null && _revealToy.rarity == ToyRarity.Secret)
                PlaySfx(secretRevealSfx);
            else
                PlaySfx(toyRevealSfx);
        }

        _lastUnboxingState = current;
    }

    /// <summary>
    /// Outside Packaging the baseline tracks the counter, so entering Packaging does not replay
    /// earlier hits. Inside it, one sound plays per frame in which the count rose, so a jump from 2
    /// to 4 in one frame plays once.
    /// </summary>
    private void SyncPackagingHitSfx()
    {
        if (_unboxing == null || _packagingRule == null) return;
        if (_unboxing.CurrentState != UnboxingState.Packaging)
        {
            _lastPackagingHitCount = _packagingRule.currentHitCount;
            return;
        }

        int currentHits = _packagingRule.currentHitCount;
        if (currentHits > _lastPackagingHitCount)
        {
            PlaySfx(packagingHitForbiddenSfx);
            _lastPackagingHitCount = currentHits;
        }
    }

    /// <summary>
    /// The loop plays only while all five conditions hold; otherwise the source is stopped and
    /// fully reset each frame.
    /// </summary>
    private void SyncCutLoop()
    {
        bool shouldLoop = _unboxing != null
            && _unboxing.CurrentState == UnboxingState.Packaging
            && packagingCutLoop != null
            && packagingCutLoop.HasAnyClips
            && IsCutPressed();

        if (shouldLoop)
        {
            // A clip is picked only when the loop is not already playing, so one hold of Cut keeps
            // a single clip while its volume follows the sliders.
            if (!loopSource.isPlaying)
            {
                _currentLoopClip = packagingCutLoop.PickRandom();
                _currentLoopPoolVolume = Mathf.Clamp01(packagingCutLoop.volume);

                if (_currentLoopClip != null)
                {
                    loopSource.clip = _currentLoopClip;
                    loopSource.volume = EffectiveSfxVolume() * _currentLoopPoolVolume;
                    loopSource.Play();
                }
            }
            else
            {
                loopSource.volume = EffectiveSfxVolume() * _currentLoopPoolVolume;
            }
        }
        else
        {
            if (loopSource.isPlaying) loopSource.Stop();
            loopSource.clip = null;
            _currentLoopClip = null;
            _currentLoopPoolVolume = 1f;
            loopSource.volume = 0f;
        }
    }

    /// <summary>
    /// Infers a purchase from any balance drop of more than 0.001 while the controller is Idle or
    /// absent; for example 100 to 75 plays the buy sound. Rises only update the snapshot.
    /// </summary>
    private void DetectBalanceSpendForBuySfx()
    {
        if (_inventory == null) return;
        float current = _inventory.Balance;
        if (current < _lastBalance - 0.001f)
        {
            bool watching = _unboxing == null || _unboxing.CurrentState == UnboxingState.Idle;
            if (watching) PlaySfx(buySuccessSfx);
        }
        _lastBalance = current;
    }

    /// <summary>
    /// A higher count of the revealed toy plays the shelf sound; otherwise a balance rise of more
    /// than 0.001 plays the sell sound; otherwise nothing plays. The snapshot is cleared in every
    /// case.
    /// </summary>
    private void DetectRevealOutcome()
    {
        if (_inventory == null || _revealToy == null)
        {
            _revealToy = null;
            return;
        }

        int currentCount = _inventory.GetToyCount(_revealToy);
        float currentBalance = _inventory.Balance;

        if (currentCount > _revealToyCountBefore)
            PlaySfx(shelfToySfx);
        else if (currentBalance > _revealBalanceBefore + 0.001f)
            PlaySfx(sellToySfx);

        _revealToy = null;
        _revealToyCountBefore = 0;
        _revealBalanceBefore = 0f;
    }

    /// <summary>
    /// All four arrow buttons share HandleInspectRotate; each button is null-checked so a partly
    /// assigned layer still binds.
    /// </summary>
    private void BindInspectLayer()
    {
        if (_boundInspectLayer == null) return;

        if (_boundInspectLayer.arrowLeft != null) _boundInspectLayer.arrowLeft.OnClicked += HandleInspectRotate;
        if (_boundInspectLayer.arrowRight != null) _boundInspectLayer.arrowRight.OnClicked += HandleInspectRotate;
        if (_boundInspectLayer.arrowUp != null) _boundInspectLayer.arrowUp.OnClicked += HandleInspectRotate;
        if (_boundInspectLayer.arrowDown != null) _boundInspectLayer.arrowDown.OnClicked += HandleInspectRotate;
        if (_boundInspectLayer.stashButton != null) _boundInspectLayer.stashButton.OnClicked += HandleStashBox;
        if (_boundInspectLayer.sellButton != null) _boundInspectLayer.sellButton.OnClicked += HandleSellBox;
    }

    /// <summary>
    /// Must run on the old layer before _boundInspectLayer is replaced, or the old buttons keep
    /// calling these handlers.
    /// </summary>
    private void UnbindInspectLayer()
    {
        if (_boundInspectLayer == null) return;

        if (_boundInspectLayer.arrowLeft != null) _boundInspectLayer.arrowLeft.OnClicked -= HandleInspectRotate;
        if (_boundInspectLayer.arrowRight != null) _boundInspectLayer.arrowRight.OnClicked -= HandleInspectRotate;
        if (_boundInspectLayer.arrowUp != null) _boundInspectLayer.arrowUp.OnClicked -= HandleInspectRotate;
        if (_boundInspectLayer.arrowDown != null) _boundInspectLayer.arrowDown.OnClicked -= HandleInspectRotate;
        if (_boundInspectLayer.stashButton != null) _boundInspectLayer.stashButton.OnClicked -= HandleStashBox;
        if (_boundInspectLayer.sellButton != null) _boundInspectLayer.sellButton.OnClicked -= HandleSellBox;
    }

    /// <summary>
    /// Follows the controller's current inspect layer between frames. Unlike ResolveReferences, it
    /// does nothing without a controller and never searches the scene.
    /// </summary>
    private void SyncInspectHooks()
    {
        if (_unboxing == null) return;
        BoxInspectLayer next = _unboxing.boxInspectLayer;
        if (_boundInspectLayer == next) return;

        UnbindInspectLayer();
        _boundInspectLayer = next;
        _inspectLayer = next;
        BindInspectLayer();
    }

    private void HandleInspectRotate() { PlaySfx(inspectRotateSfx); }
    private void HandleStashBox() { PlaySfx(stashBoxSfx); }
    private void HandleSellBox() { PlaySfx(sellBoxSfx); }

    private void BindDeliveryArea()
    {
        if (_boundDeliveryArea == null) return;
        _boundDeliveryArea.OnDeliveryAudioCue += HandleDeliveryAudioCue;
    }

    private void UnbindDeliveryArea()
    {
        if (_boundDeliveryArea == null) return;
        _boundDeliveryArea.OnDeliveryAudioCue -= HandleDeliveryAudioCue;
    }

    /// <summary>
    /// Maps each delivery cue to its pool; cues not listed here play nothing.
    /// </summary>
    private void HandleDeliveryAudioCue(DeliveryArea area, DeliveryArea.DeliveryAudioCue cue, GameObject box)
    {
        switch (cue)
        {
            case DeliveryArea.DeliveryAudioCue.PackageArrived:
                PlaySfx(deliverySpawnSfx);
                break;
            case DeliveryArea.DeliveryAudioCue.FloorMove:
            case DeliveryArea.DeliveryAudioCue.Lowered:
                PlaySfx(deliveryMoveSfx);
                break;
            case DeliveryArea.DeliveryAudioCue.Jump:
                PlaySfx(deliveryHopSfx);
                break;
            case DeliveryArea.DeliveryAudioCue.Settled:
                PlaySfx(deliveryLandSfx);
                break;
        }
    }

    private void HandleUnboxingStarted(BoxInstance sourceBox)
    {
        PlaySfx(unboxingEnterSfx);
    }

    /// <summary>
    /// Stops the cut loop at once when unboxing ends, instead of waiting for the next SyncCutLoop.
    /// </summary>
    private void HandleUnboxingEnded()
    {
        if (loopSource.isPlaying) loopSource.Stop();
    }

    /// <summary>
    /// Records stickers already active at startup without sound; the flag makes any later call do
    /// nothing.
    /// </summary>
    private void SeedRuntimeObjectsSilently()
    {
        if (_runtimeSeeded) return;

        _knownActiveStickerIds.Clear();

        // FindObjectsByType skips inactive objects by default; the activeInHierarchy check also
        // filters the results here.
        VkladyshSticker[] stickers = FindObjectsByType<VkladyshSticker>(FindObjectsSortMode.None);
        for (int i = 0; i < stickers.Length; i++)
        {
            if (stickers[i] != null && stickers[i].gameObject.activeInHierarchy)
                _knownActiveStickerIds.Add(stickers[i].GetInstanceID());
        }

        _runtimeSeeded = true;
    }

    /// <summary>
    /// Subscribes to sequences that are new since the last scan and unsubscribes from those no
    /// longer found. A sequence that becomes inactive is dropped and subscribed again when it
    /// reappears.
    /// </summary>
    private void ScanClickSequences()
    {
        BoxSideClickSequence[] sequences = FindObjectsByType<BoxSideClickSequence>(FindObjectsSortMode.None);
        HashSet<BoxSideClickSequence> foundNow = new HashSet<BoxSideClickSequence>();

        for (int i = 0; i < sequences.Length; i++)
        {
            BoxSideClickSequence seq = sequences[i];
            if (seq == null) continue;

            foundNow.Add(seq);

            if (!_subscribedClickSequences.Contains(seq))
            {
                seq.OnPlayerClickAudioRequested += HandleSequencePlayerClick;
                seq.OnCapsuleShownAudioRequested += HandleSequenceCapsuleShown;
                seq.OnCapsuleOpenedAudioRequested += HandleSequenceCapsuleOpened;
                seq.OnBreakParticlesSpawned += HandleSequenceBreakParticlesSpawned;
                _subscribedClickSequences.Add(seq);
            }
        }

        // Nothing is subscribed, so there is nothing stale to remove.
        if (_subscribedClickSequences.Count == 0)
            return;

        // Stale entries are collected first because a HashSet cannot be changed while it is being
        // enumerated. Destroyed sequences compare equal to null, so they are only removed from the
        // set.
        List<BoxSideClickSequence> toRemove = new List<BoxSideClickSequence>();
        foreach (BoxSideClickSequence seq in _subscribedClickSequences)
        {
            if (seq == null || !foundNow.Contains(seq))
                toRemove.Add(seq);
        }

        for (int i = 0; i < toRemove.Count; i++)
        {
            BoxSideClickSequence seq = toRemove[i];
            if (seq != null)
            {
                seq.OnPlayerClickAudioRequested -= HandleSequencePlayerClick;
                seq.OnCapsuleShownAudioRequested -= HandleSequenceCapsuleShown;
                seq.OnCapsuleOpenedAudioRequested -= HandleSequenceCapsuleOpened;
                seq.OnBreakParticlesSpawned -= HandleSequenceBreakParticlesSpawned;
            }

            _subscribedClickSequences.Remove(seq);
        }
    }

    /// <summary>
    /// Detaches from every live sequence, then forgets them all, so the next scan after a re-enable
    /// subscribes again.
    /// </summary>
    private void UnbindAllClickSequences()
    {
        foreach (BoxSideClickSequence seq in _subscribedClickSequences)
        {
            if (seq == null) continue;
            seq.OnPlayerClickAudioRequested -= HandleSequencePlayerClick;
            seq.OnCapsuleShownAudioRequested -= HandleSequenceCapsuleShown;
            seq.OnCapsuleOpenedAudioRequested -= HandleSequenceCapsuleOpened;
            seq.OnBreakParticlesSpawned -= HandleSequenceBreakParticlesSpawned;
        }

        _subscribedClickSequences.Clear();
    }

    /// <summary>
    /// A clip from the sequence's own overrides wins; the shared default pool is used only when
    /// there is none. The next two handlers follow the same rule for their own events.
    /// </summary>
    private void HandleSequencePlayerClick(BoxSideClickSequence sequence)
    {
        AudioClip clip = sequence != null ? PickRandomFromOverrides(sequence.playerClickSfxOverrides) : null;
        if (clip != null)
        {
            PlayRawSfx(clip);
            return;
        }
        PlaySfx(sequencePlayerClickSfx);
    }

    private void HandleSequenceCapsuleShown(BoxSideClickSequence sequence)
    {
        AudioClip clip = sequence != null ? PickRandomFromOverrides(sequence.capsuleShownSfxOverrides) : null;
        if (clip != null)
        {
            PlayRawSfx(clip);
            return;
        }
        PlaySfx(sequenceCapsuleShownSfx);
    }

    private void HandleSequenceCapsuleOpened(BoxSideClickSequence sequence)
    {
        AudioClip clip = sequence != null ? PickRandomFromOverrides(sequence.capsuleOpenedSfxOverrides) : null;
        if (clip != null)
        {
            PlayRawSfx(clip);
            return;
        }
        PlaySfx(sequenceCapsuleOpenedSfx);
    }

    /// <summary>
    /// isExtra chooses between the two particle pools.
    /// </summary>
    private void HandleSequenceBreakParticlesSpawned(BoxSideClickSequence sequence, bool isExtra)
    {
        if (isExtra)
            PlaySfx(capsuleBreakParticlesExtraSfx);
        else
            PlaySfx(capsuleBreakParticlesSfx);
    }

    /// <summary>
    /// Plays the unlock sound once for each sticker that becomes active. IDs of stickers that are
    /// gone or inactive are dropped, so a sticker that is hidden and shown again plays the sound
    /// again.
    /// </summary>
    private void ScanStickerUnlocks()
    {
        VkladyshSticker[] stickers = FindObjectsByType<VkladyshSticker>(FindObjectsSortMode.None);
        HashSet<int> foundNow = new HashSet<int>();

        for (int i = 0; i < stickers.Length; i++)
        {
            VkladyshSticker sticker = stickers[i];
            if (sticker == null) continue;
            if (!sticker.gameObject.activeInHierarchy) continue;

            int id = sticker.GetInstanceID();
            foundNow.Add(id);

            if (!_knownActiveStickerIds.Contains(id))
            {
                _knownActiveStickerIds.Add(id);
                if (_runtimeSeeded) PlaySfx(stickerUnlockSfx);
            }
        }

        if (_knownActiveStickerIds.Count == 0)
            return;

        List<int> stale = new List<int>();
        foreach (int id in _knownActiveStickerIds)
        {
            if (!foundNow.Contains(id)) stale.Add(id);
        }

        for (int i = 0; i < stale.Count; i++)
            _knownActiveStickerIds.Remove(stale[i]);
    }

    /// <summary>
    /// Public so UI buttons can call it as well as the menu action. The menu is built lazily, so a
    /// host assigned after Awake still works; the sliders are refreshed each time the menu opens.
    /// </summary>
    public void ToggleVolumeMenu()
    {
        if (!autoCreateVolumeMenu) return;
        CreateVolumeMenuIfNeeded();
        if (_menuRoot == null) return;

        _menuVisible = !_menuVisible;
        _menuRoot.SetActive(_menuVisible);
        if (_menuVisible) SyncSlidersFromValues();
    }

    /// <summary>
    /// Builds a full-screen dimmer as the root, a centred panel, a title, a hint and three slider
    /// rows. The root starts inactive, and sliders are filled without notifying so building does
    /// not save prefs.
    /// </summary>
    private void CreateVolumeMenuIfNeeded()
    {
        if (_menuRoot != null) return;

        RectTransform parent = ResolveMenuParent();
        if (parent == null)
        {
            if (!_menuHostWarningShown)
            {
                Debug.LogWarning("BlindBoxAutoAudio: menuHostCanvas или menuParentOverride не назначен. Меню громкости не создано.");
                _menuHostWarningShown = true;
            }
            return;
        }

        // Sliders need an EventSystem in the scene to receive pointer input.
        EnsureEventSystem();

        // The root Image stretches over the whole parent and is a raycast target, so it blocks
        // clicks on the UI behind the menu.
        _menuRoot = CreateUiObject("AutoAudioMenuRoot", parent, typeof(Image));
        RectTransform rootRt = _menuRoot.GetComponent<RectTransform>();
        StretchFull(rootRt);

        Image dimmer = _menuRoot.GetComponent<Image>();
        dimmer.color = dimmerColor;

        GameObject panelGo = CreateUiObject("Panel", _menuRoot.transform, typeof(Image));
        RectTransform panelRt = panelGo.GetComponent<RectTransform>();
        panelRt.anchorMin = new Vector2(0.5f, 0.5f);
        panelRt.anchorMax = new Vector2(0.5f, 0.5f);
        panelRt.pivot = new Vector2(0.5f, 0.5f);
        panelRt.sizeDelta = panelSize;
        panelRt.anchoredPosition = panelAnchoredPosition;

        Image panelImage = panelGo.GetComponent<Image>();
        panelImage.color = panelBackgroundColor;
        panelImage.sprite = panelBackgroundSprite;
        // Sliced mode only when a sprite is set; a plain colour uses Simple.
        panelImage.type = panelBackgroundSprite != null ? Image.Type.Sliced : Image.Type.Simple;
        panelImage.preserveAspect = panelBackgroundPreserveAspect;

        Font font = ResolveUiFont();

        CreateText(panelGo.transform, font,
            "Аудио",
            32, TextAnchor.MiddleCenter, new Vector2(0f, 150f), new Vector2(680f, 40f), FontStyle.Bold, Color.white);

        CreateText(panelGo.transform, font,
            "ESC — открыть / закрыть",
            18, TextAnchor.MiddleCenter, new Vector2(0f, -168f), new Vector2(680f, 28f), FontStyle.Italic, new Color(1f, 1f, 1f, 0.85f));

        CreateSliderRow(panelGo.transform, font, "Общая громкость", 70f, out _masterSlider, out _masterValueText);
        CreateSliderRow(panelGo.transform, font, "Громкость музыки", 0f, out _musicSlider, out _musicValueText);
        CreateSliderRow(panelGo.transform, font, "Громкость звуков", -70f, out _sfxSlider, out _sfxValueText);

        // Listeners are added after the sliders exist; each change clamps, saves and reapplies
        // volumes.
        _masterSlider.onValueChanged.AddListener(OnMasterSliderChanged);
        _musicSlider.onValueChanged.AddListener(OnMusicSliderChanged);
        _sfxSlider.onValueChanged.AddListener(OnSfxSliderChanged);

        _menuRoot.SetActive(false);
        SyncSlidersFromValues();
    }

    /// <summary>
    /// The explicit parent takes priority over the canvas; with neither set, the menu cannot be
    /// created.
    /// </summary>
    private RectTransform ResolveMenuParent()
    {
        if (menuParentOverride != null) return menuParentOverride;
        if (menuHostCanvas != null) return menuHostCanvas.transform as RectTransform;
        return null;
    }

    /// <summary>
    /// Creates an EventSystem with the Input System UI module only when none exists, matching this
    /// component's use of the Input System.
    /// </summary>
    private void EnsureEventSystem()
    {
        if (FindAnyObjectByType<EventSystem>() != null) return;

        GameObject go = new GameObject("EventSystem", typeof(EventSystem), typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));
        if (dontDestroyOnLoad) DontDestroyOnLoad(go);
    }

    /// <summary>
    /// Tries two built-in fonts, then an OS font. Each failure is caught so the next option is
    /// tried, and the result can be null, leaving the labels without a font.
    /// </summary>
    private Font ResolveUiFont()
    {
        Font font = null;

        try { font = Resources.GetBuiltinResource<Font>("Arial.ttf"); }
        catch {}

        if (font == null)
        {
            try { font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); }
            catch {}
        }

        if (font == null)
        {
            try { font = Font.CreateDynamicFontFromOSFont("Arial", 16); }
            catch {}
        }

        return font;
    }

    /// <summary>
    /// SetValueWithoutNotify moves the sliders without firing onValueChanged, so syncing does not
    /// save prefs or refresh volumes.
    /// </summary>
    private void SyncSlidersFromValues()
    {
        if (_masterSlider != null) _masterSlider.SetValueWithoutNotify(_masterVolume);
        if (_musicSlider != null) _musicSlider.SetValueWithoutNotify(_musicVolume);
        if (_sfxSlider != null) _sfxSlider.SetValueWithoutNotify(_sfxVolume);
        UpdateVolumeTexts();
    }

    /// <summary>
    /// Shows each value as a whole percent; for example 0.456 becomes "46%".
    /// </summary>
    private void UpdateVolumeTexts()
    {
        if (_masterValueText != null) _masterValueText.text = string.Format("{0}%", Mathf.RoundToInt(_masterVolume * 100f));
        if (_musicValueText != null) _musicValueText.text = string.Format("{0}%", Mathf.RoundToInt(_musicVolume * 100f));
        if (_sfxValueText != null) _sfxValueText.text = string.Format("{0}%", Mathf.RoundToInt(_sfxVolume * 100f));
    }

    /// <summary>
    /// Runs for every step of a drag, so every step saves prefs and updates the playing sources.
    /// The music and sfx handlers below do the same for their own value.
    /// </summary>
    private void OnMasterSliderChanged(float value)
    {
        _masterVolume = Mathf.Clamp01(value);
        SaveVolumePrefs();
        RefreshAllVolumes();
    }

    private void OnMusicSliderChanged(float value)
    {
        _musicVolume = Mathf.Clamp01(value);
        SaveVolumePrefs();
        RefreshAllVolumes();
    }

    private void OnSfxSliderChanged(float value)
    {
        _sfxVolume = Mathf.Clamp01(value);
        SaveVolumePrefs();
        RefreshAllVolumes();
    }

    /// <summary>
    /// The RectTransform is added at creation, and SetParent with worldPositionStays false keeps
    /// local values. Components the object already has are not added again.
    /// </summary>
    private GameObject CreateUiObject(string name, Transform parent, params Type[] extraComponents)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        for (int i = 0; i < extraComponents.Length; i++)
        {
            if (go.GetComponent(extraComponents[i]) == null) go.AddComponent(extraComponents[i]);
        }
        return go;
    }

    /// <summary>
    /// Anchors to the parent's corners with zero offsets, so the rect exactly fills its parent.
    /// </summary>
    private void StretchFull(RectTransform rt)
    {
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// All text is centre-anchored at a fixed position and size; raycastTarget is off so labels
    /// never take clicks meant for sliders.
    /// </summary>
    private Text CreateText(Transform parent, Font font, string text, int fontSize, TextAnchor anchor, Vector2 anchoredPos, Vector2 size, FontStyle style, Color color)
    {
        GameObject go = CreateUiObject("Text", parent, typeof(Text));
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchoredPos;
        rt.sizeDelta = size;

        Text t = go.GetComponent<Text>();
        t.font = font;
        t.text = text;
        t.fontSize = fontSize;
        t.alignment = anchor;
        t.fontStyle = style;
        t.color = color;
        t.raycastTarget = false;
        return t;
    }

    /// <summary>
    /// Each row is 660×80: the label sits left at x -180, the percent text right at x 250, and a
    /// 600-wide slider below at y -10. The value text reads "100%" until UpdateVolumeTexts runs.
    /// </summary>
    private void CreateSliderRow(Transform panel, Font font, string label, float y, out Slider slider, out Text valueText)
    {
        GameObject row = CreateUiObject(label + "_Row", panel);
        RectTransform rowRt = row.GetComponent<RectTransform>();
        rowRt.anchorMin = new Vector2(0.5f, 0.5f);
        rowRt.anchorMax = new Vector2(0.5f, 0.5f);
        rowRt.pivot = new Vector2(0.5f, 0.5f);
        rowRt.anchoredPosition = new Vector2(0f, y);
        rowRt.sizeDelta = new Vector2(660f, 80f);

        CreateText(row.transform, font, label,
            24, TextAnchor.MiddleLeft, new Vector2(-180f, 20f), new Vector2(360f, 28f), FontStyle.Normal, Color.white);

        valueText = CreateText(row.transform, font, "100%",
            22, TextAnchor.MiddleRight, new Vector2(250f, 20f), new Vector2(110f, 28f), FontStyle.Bold, new Color(0.93f, 0.96f, 0.94f, 1f));

        slider = CreateSlider(row.transform, new Vector2(0f, -10f), new Vector2(600f, 24f));
    }

    /// <summary>
    /// Builds the usual Unity slider hierarchy by hand: background, fill area with fill, and handle
    /// area with handle. Range is 0..1 and non-integer, to match the stored volumes.
    /// </summary>
    private Slider CreateSlider(Transform parent, Vector2 anchoredPos, Vector2 size)
    {
        GameObject root = CreateUiObject("Slider", parent, typeof(Slider));
        RectTransform rootRt = root.GetComponent<RectTransform>();
        rootRt.anchorMin = new Vector2(0.5f, 0.5f);
        rootRt.anchorMax = new Vector2(0.5f, 0.5f);
        rootRt.pivot = new Vector2(0.5f, 0.5f);
        rootRt.anchoredPosition = anchoredPos;
        rootRt.sizeDelta = size;

        Slider slider = root.GetComponent<Slider>();
        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.wholeNumbers = false;
        slider.direction = Slider.Direction.LeftToRight;

        GameObject bg = CreateUiObject("Background", root.transform, typeof(Image));
        RectTransform bgRt = bg.GetComponent<RectTransform>();
        StretchFull(bgRt);
        Image bgImg = bg.GetComponent<Image>();
        bgImg.color = sliderTrackColor;
        bgImg.sprite = sliderTrackSprite;
        bgImg.type = sliderTrackSprite != null ? Image.Type.Sliced : Image.Type.Simple;

        GameObject fillArea = CreateUiObject("Fill Area", root.transform);
        RectTransform fillAreaRt = fillArea.GetComponent<RectTransform>();
        // The fill covers the middle half of the track's height, inset 12 on the left and 24 on
        // the right.
        fillAreaRt.anchorMin = new Vector2(0f, 0.25f);
        fillAreaRt.anchorMax = new Vector2(1f, 0.75f);
        fillAreaRt.offsetMin = new Vector2(12f, 0f);
        fillAreaRt.offsetMax = new Vector2(-24f, 0f);

        GameObject fill = CreateUiObject("Fill", fillArea.transform, typeof(Image));
        RectTransform fillRt = fill.GetComponent<RectTransform>();
        StretchFull(fillRt);
        Image fillImg = fill.GetComponent<Image>();
        fillImg.color = sliderFillColor;
        fillImg.sprite = sliderFillSprite;
        fillImg.type = sliderFillSprite != null ? Image.Type.Sliced : Image.Type.Simple;
        fillImg.raycastTarget = false;

        GameObject handleArea = CreateUiObject("Handle Slide Area", root.transform);
        RectTransform handleAreaRt = handleArea.GetComponent<RectTransform>();
        StretchFull(handleAreaRt);
        // The handle area is inset 12 on each side, so the handle centre stays inside the track
        // ends.
        handleAreaRt.offsetMin = new Vector2(12f, 0f);
        handleAreaRt.offsetMax = new Vector2(-12f, 0f);

        GameObject handle = CreateUiObject("Handle", handleArea.transform, typeof(Image));
        RectTransform handleRt = handle.GetComponent<RectTransform>();
        handleRt.sizeDelta = sliderHandleSize;
        Image handleImg = handle.GetComponent<Image>();
        handleImg.sprite = sliderHandleSprite;
        handleImg.color = sliderHandleColor;
        handleImg.preserveAspect = preserveHandleAspect;

        // The Slider sizes the fill and moves the handle through these rects; the handle image is
        // the target graphic for colour transitions on hover and press.
        slider.fillRect = fillRt;
        slider.handleRect = handleRt;
        slider.targetGraphic = handleImg;

        return slider;
    }
}
