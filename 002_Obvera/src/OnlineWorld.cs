/*
 * Steers the world camera from the keyboard, screen edges and middle-mouse drag, then each
 * LateUpdate eases the rendered focus toward the chosen focus point and fits the viewport between
 * the HUD bars. It also spawns visuals and sounds for projectiles the server reports, and picks
 * the nearest visible NPC along a ray. It draws the character window with its class carousel,
 * class sheet and pick or change buttons. A guide bubble points at the character menu button until
 * the class list has been seen, and that visit is then reported to the server at most every two
 * seconds. Input methods only move cameraFocus; LateUpdate is where renderedFocus and the camera
 * transform catch up.
 */
using System;
using System.Collections.Generic;
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Obvera {

public partial class OnlineWorld : MonoBehaviour {

public GameObject villagerPrefab;
public MoveCommandMarker moveMarkerPrefab;
public Camera worldCamera;
public Terrain terrain;
public MapSurface mapSurface;
public Texture2D minimapTexture;
public DayNightCycle dayNight;
    private const float DefaultZoom = 9.072f;

/// <summary>
/// Smoothed point the camera is actually placed around; LateUpdate moves it toward cameraFocus
/// every frame.
/// </summary>
Vector3 renderedFocus;
float heightVelocity;         // для SmoothDamp — чтобы высота не дрожала
/// <summary>
/// Start point of the one-second linear pan that LateUpdate runs while slidePanStart is
/// non-negative.
/// </summary>
Vector3 slidePanFrom;
const int MaxSkillRank = 5;
    string inspectedSkillId;
    /// <summary>
    /// confirmedClassId is set when "choose class" is pressed, together with confirmClass, so the
    /// confirmation step knows which class to apply.
    /// </summary>
    string confirmedClassId, sheetClassId;

    Vector2 classSheetScroll, spellListScroll, spellPageScroll;

    /// <summary>
    /// Becomes true the first time the class carousel is repainted while the introduction is
    /// available; from then on the guide bubble is hidden.
    /// </summary>
    bool classListVisited;
    /// <summary>
    /// Earliest unscaled time at which ReportClassListVisit may send again; it throttles reports to
    /// one every two seconds.
    /// </summary>
    float nextClassListReport;

const int ChatBufferLimit = 150;
float chatLineWidth, chatLayoutScale, chatContentHeight;
int measuredChatLines;
string partyLeader;
ChatEventView partyInvite;
float inviteUntil;
bool chatTyping, focusChat, chatGroupPanel, chatHelp;
Vector2 chatScroll;
string chatMenuName;
bool chatMenuTargetOnly;
bool chatChannelMenu;
Vector2 chatMenuPosition;

    WorldSocket socket;
    WindowsRoutes windowsRoutes;
    WorldAudio worldAudio;
    bool register, busy, settings;
    CharacterStats localStats;
    long localGold;
    MoveCommandMarker destination;
    float noticeUntil;
    WowWindowKit windowKit;

const string DisplayPrefix="Lorderon.Display.";
bool fullscreenSelection,originalFullscreen;
Vector2Int originalSize;
Vector2Int[] displaySizes=new Vector2Int[0];int displayIndex;
    Obvera.Dedicated.DungeonView dungeon;float dungeonReceived;
int rewardPage;GameObject dungeonVisual;MapSurface dungeonOriginalSurface;
string farmVisit,guidePlotId,guideBuildingId;long farmGold,farmDollars;int farmLevel;
Obvera.Dedicated.FarmPlotOffer selectedFarmPlot;GameObject farmVisual;FarmPlotAppearance farmAppearance;
Obvera.Dedicated.FarmRoadGrid farmGrid;
MapSurface farmOriginalSurface;float farmOriginalZoom;Bounds farmLandscapeBounds;
Vector2 farmPlotPromptScroll;
FarmPage farmPage;
Obvera.Dedicated.FarmActivityState farmActivities;
FarmWagonView farmWagon;
Texture2D farmBook;Vector2 farmOrderScroll;
FarmCropView crops;Obvera.Dedicated.FarmBuilding seedBed;
int seedPage;bool farmStockOpen;string saleSeed,saleAmount;
long saleStackIndex=-1L;bool focusSaleAmount;const string FarmSaleField="farm-sale-amount";
Vector2 farmStockScroll;long occupiedStockSlots;
Rect guideConfirm,guideDecline,guideBookWindow,guideWagonTab,guideWagonAction;bool guideNearWagon;
Obvera.Dedicated.FarmBuilding selectedFarmBuilding;
Obvera.Dedicated.FarmBuilding demolitionTarget;
Vector2 demolitionScroll;
Texture2D demolitionIcon;
FarmMenu farmMenu;
FarmShopCatalog shopCatalog;
FarmSettlementView settlement;FarmRoadView roadView;long storageCapacity;
Obvera.Dedicated.FarmBuildingOffer placing;int placementTurns;bool houseSpace,fieldSpace;
float placementX,placementZ;double farmClockOffset;
long totalResidents;int fieldLimit;int housePage;const int SeedMenuDemolitionCell=30;const int SeedsPerPage=29;
bool aimHasTarget,aimPreviewDrawn;float damageFlashUntil;
Texture2D damageVignette;
Texture2D fogTexture,fogMinimap;Color32[] fogPixels,minimapPixels;bool[] explored;
int fogWidth,fogHeight;
float localRespawn;
int totalPlayers;
Vector2 partyScroll;
    Obvera.Dedicated.HeroView heroState;
    Obvera.Dedicated.HeroCatalog heroCatalog;
    /// <summary>
    /// changingClass swaps the class tab from the current hero view to the carousel; confirmClass
    /// disables the window behind the confirmation dialog.
    /// </summary>
    bool heroOpen, changingClass, confirmClass;
int heroTab, heroCard;
string aimingSkill;string heroTooltip;
/// <summary>
/// heroCarouselTarget keeps the unwrapped card index for animation, while heroCard holds it wrapped
/// into the class array; heroRequestUntil keeps the window busy until that unscaled time.
/// </summary>
float heroReceivedAt,heroRequestUntil,heroCarousel;int heroCarouselTarget;
LineRenderer aimingRing,attackRangeRing;
    const float ConsoleWidth = 1920f, ConsoleHeight = 1080f;
bool harvesting;float harvestFraction;

const float TopMenuButtonWidth=170f,TopMenuButtonHeight=40f,TopMenuButtonGap=8f;bool menuOpen,questBookOpen,awaitingMove;WarcraftHudSkin hud;WarcraftHudModels hudModels;int fps,frameCount;double fpsSampleStart;
CharacterStats displayedStats;string displayedRole;string healthLabel,manaLabel,levelLabel,experienceLabel,damageLabel,armorLabel,speedLabel,evasionLabel;
string moveSpeedLabel;
bool gearOpen;bool introShown;bool inventoryIntroduced;
bool splitState;long inventoryRevision;
string selectedInventory,inventoryDrag,dragIcon,dragFrom,splitItem,splitCount;
int dragSlot,splitDestination;Vector2 dragStart;bool dragMoved,dragWithAlt;
Rect gearWindow;HeroCardPreview equipmentPreview;CharacterSkin equipmentSkin;
Vector2 equipmentDetailsScroll;string detailsItemId;
ServerMessage inventoryChest;Vector2 chestScroll;
Obvera.Dedicated.MiniGameDefinition[] miniCatalog;Obvera.Dedicated.MiniGameView mini;float miniReceived;
GameObject miniVisual;MiniGamePresentation miniPresentation;MapSurface miniOriginalSurface;
string miniAim;bool miniShop,miniLearn;WarcraftHudModels miniHudModels;
string miniSelectedShop,miniHoveredActor;Vector3 miniHoveredPosition;
MobModelCatalog mobCatalog;NightWorldSettings nightSettings;
AudioSource battleAudio;AudioClip[] battleHits;
ModeMap requestedMap,requiredMap;Action afterMapLoad;
const int MaxWaitingMessages=256;const int MaxWaitingCharacters=2097152;
int waitingCharacters;string mapPose,waitingInstance;ModeMap waitingMap;
Obvera.Dedicated.PlayerTradeView playerTrade;bool playerTradePending,tradeDragging,tradeDragFromOffer;
string tradeDragId,tradeQuantityId,playerTradeError;Vector2 tradeDragStart;float tradeInviteExpires;
WorkState work;bool professionsOpen;Vector2 professionScroll;string selectedProfessionId;
bool workPrompt;string enteredWorkStation,pendingWorkOffer;
bool promoOpen,promoBusy,promoSuccess;Vector2 promoScroll;
Obvera.Dedicated.PvpView pvp;bool eventsOpen;int eventsPage;float pvpReceivedAt,pvpRefreshAt;
GameObject arenaVisual;Texture2D originalMinimap;Vector2 originalMapMin,originalMapMax;string originalLocation;bool wasDayNightEnabled;
NpcModelCatalog npcCatalog;
string pendingAutoQuest,selectedQuestId,trackedQuestId,questRouteMessage;
ServerMessage dialogue;int dialogueIndex;
Vector2 journalScroll,questTextScroll,dialogueScroll;
QuestRouteArrow questArrow;Texture2D tutorialArrow;
SelectableEntity selectedTarget;HarvestTree selectedTree;LineRenderer targetRing;
int connectionDraft;
const string SettingsKey="Lorderon.ClientSettings.v1";
ClientPreferences preferences;VisualOptions videoDraft;SoundOptions soundDraft;
bool displayOpen,settingsFromMenu;int settingsTab;
string slideTooltip;
ServerMessage trade;bool tradeBusy;Vector2 shopScroll;
string selectedShopItem,selectedBagItem,closedVendorTradeId;
FantasyGui ui;
string draggedWindow;Vector2 windowDragOrigin;

/// <summary>
/// The arrow flies to the server's shot point, lifted 1.3 units above Height at that spot. It homes
/// on a target transform only when the shot target is a known actor; a null target id is looked up
/// as an empty key. The archetype's sound is used if set, otherwise a default bow clip, at 35% of
/// the effects volume.
/// </summary>
public void MobArrow(Vector3 origin,MobState state,MobArchetype type=null)
{
    GameObject shot=new GameObject("Снаряд — визуализация сервера");
    MobArrowVisual arrow=shot.AddComponent<MobArrowVisual>();
    arrow.origin=origin;
    arrow.destination=new Vector3(state.shotX,Height(state.shotX,state.shotZ)+1.3f,state.shotZ);
    arrow.duration=state.shotDuration;
    if(actors.TryGetValue(state.shotTarget??"",out VillagerActor target))arrow.target=target.transform;
    arrow.Initialize(type);
    AudioClip clip=type&&type.projectileSound?type.projectileSound:Resources.Load<AudioClip>("Audio/Weapons/bow-release-1");
    if(clip)AudioSource.PlayClipAtPoint(clip,origin,.35f*ClientSound.Effects);
}
/// <summary>
/// Starts with a 600-unit limit, and each hit lowers the limit to the hit distance, so a later NPC
/// wins only if it is closer; the result is the nearest hit. Destroyed, inactive or not-visible
/// NPCs are skipped. If nothing is hit it returns null and distance stays 600.
/// </summary>
SelectableEntity PickNpc(Ray ray,out float distance)
{
    distance=600f;
    SelectableEntity picked=null;
    foreach(KeyValuePair<string,VillagerActor> pair in npcActors)
    {
        VillagerActor npc=pair.Value;
        if(!npc||!npc.gameObject.activeInHierarchy||!visibleEntities.Contains(pair.Key))continue;
        NpcClickTarget click=npc.GetComponent<NpcClickTarget>();
        if(click&&click.Raycast(ray,distance,out float hit))
        {
            distance=hit;
            picked=npc.GetComponent<SelectableEntity>();
        }
    }
    return picked;
}
/// <summary>
/// Talking starts only if SelectTarget really left this NPC selected; the method returns true
/// either way.
/// </summary>
bool SelectNpc(SelectableEntity npc,bool interact)
{
    SelectTarget(npc);
    if(selectedTarget==npc&&interact)QuestIntent("talk",null,npc.Id);
    return true;
}
/// <summary>
/// Farm offset takes priority, then the slide mini-game offset, else the normal world offset.
/// </summary>
Vector3 CameraOffset=>FarmActive?FarmCameraOffset:miniPresentation is SlideNinjaPresentation?SlideCameraOffset:WorldCameraOffset;
/// <summary>
/// Faces back along the offset, so the camera always looks at the focus point it sits away from.
/// </summary>
Quaternion CameraAngle=>Quaternion.LookRotation(-CameraOffset,Vector3.up);
/// <summary>
/// False when the application is unfocused or no mouse exists; the bounds are half-open, so x equal
/// to Screen.width counts as outside.
/// </summary>
bool PointerInside()
{
    if(!Application.isFocused||Mouse.current==null)return false;
    Vector2 pointer=Mouse.current.position.ReadValue();
    return pointer.x>=0f&&pointer.y>=0f&&pointer.x<Screen.width&&pointer.y<Screen.height;
}
void CameraInput()
{
    if(InputBlocked||!Application.isFocused)return;
    if(!MiniActive&&Mouse.current!=null)
    {
        Vector2 pointer=Mouse.current.position.ReadValue();
        float scale=UiScale;
        // Input System pointers count y from the bottom in pixels, so y is flipped and divided by
        // UiScale to get the GUI space OverChat expects; camera input stops while the pointer is
        // over chat.
        if(OverChat(new Vector2(pointer.x/scale,(Screen.height-pointer.y)/scale),Screen.width/scale,Screen.height/scale))return;
    }
    Vector2 move=Vector2.zero;
    Keyboard keyboard=Keyboard.current;
    Mouse mouse=Mouse.current;
    if(keyboard!=null)
    {
        if(keyboard.wKey.isPressed||keyboard.upArrowKey.isPressed)move.y++;
        if(keyboard.sKey.isPressed||keyboard.downArrowKey.isPressed)move.y--;
        if(keyboard.dKey.isPressed||keyboard.rightArrowKey.isPressed)move.x++;
        if(keyboard.aKey.isPressed||keyboard.leftArrowKey.isPressed)move.x--;
        if(keyboard.spaceKey.wasPressedThisFrame)FocusHero();
        if(keyboard.xKey.wasPressedThisFrame)StopMoving();
    }
    Vector2 edge=Vector2.zero;
    // Edge scrolling pauses while any mouse button is held, so clicking or dragging near a border
    // does not move the map.
    if(edgeScrolling&&PointerInside()&&!mouse.middleButton.isPressed&&!mouse.leftButton.isPressed&&!mouse.rightButton.isPressed)
    {
        Vector2 pointer=mouse.position.ReadValue();
        float margin=Mathf.Clamp(16f*UiScale,8f,22f);
        edge.x=EdgeScroll(pointer.x,Screen.width-1,margin);
        edge.y=EdgeScroll(pointer.y,Screen.height-1,margin);
    }
    move+=edge;
    // Up to 10% faster at the very edge: a full edge value of 1 gives 1.1.
    float edgeBoost=1f+.1f*Mathf.Max(Mathf.Abs(edge.x),Mathf.Abs(edge.y));
    Vector3 right=CameraAngle*Vector3.right;
    // The forward axis is flattened onto the ground so the camera's pitch does not slow forward
    // panning.
    Vector3 forward=Vector3.ProjectOnPlane(CameraAngle*Vector3.forward,Vector3.up).normalized;
    // Speed scales with zoom, so zoom 10 pans at half the speed of zoom 20. Frame time is capped
    // at 0.05 s so a hitch cannot throw the camera far.
    Vector3 pan=(right*move.x+forward*move.y)*(cameraSpeed*1.2f)*edgeBoost*(WorldZoom/20f)*Mathf.Min(Time.unscaledDeltaTime,.05f);
    // Diagonals and key plus edge input are scaled back: W+D gives length √2 and is divided by √2,
    // so it moves no faster than one key.
    if(move.sqrMagnitude>1f)pan/=move.magnitude;
    if(keyboard!=null&&(keyboard.leftShiftKey.isPressed||keyboard.rightShiftKey.isPressed))pan*=1.7f;
    if(PointerInside()&&mouse.middleButton.isPressed)
    {
        Vector2 drag=mouse.delta.ReadValue();
        // Turns the pixel delta into world units, with orthographicSize*2 world units spanning
        // pixelHeight pixels. Subtracting it keeps the ground under the cursor. Max(1,…) keeps a
        // zero-height viewport from dividing by zero.
        pan-=(right*drag.x+forward*drag.y)*(worldCamera.orthographicSize*2f/Mathf.Max(1,worldCamera.pixelHeight));
    }
    // Any pan above the small threshold stops following the hero until FocusHero turns it back on.
    if(pan.sqrMagnitude>1e-05f)
    {
        followPlayer=false;
        SetCameraFocus(cameraFocus+pan);
    }
}
/// <summary>
/// Returns -1..0 inside the low margin, 0..1 inside the high margin, and 0 in between. With margin
/// 16, position 4 gives -(1-4/16) = -0.75; on a 1920-wide screen (lastPixel 1919), position 1915
/// gives 1-4/16 = 0.75.
/// </summary>
static float EdgeScroll(float position,float lastPixel,float margin)
{
    if(position<margin)return -Mathf.Clamp01(1f-position/margin);
    return Mathf.Clamp01(1f-(lastPixel-position)/margin);
}
/// <summary>
/// Turns following back on and snaps the focus at once; in the mini-game the slide shop is closed
/// first.
/// </summary>
public void FocusHero()
{
    if(InputBlocked)return;
    followPlayer=true;
    if(MiniActive)
    {
        SetSlideShop(false,null);
        if(miniPresentation.LocalPosition(out Vector3 local))SetCameraFocus(local);
    }
    else if(LocalId!=null&&actors.TryGetValue(LocalId,out VillagerActor hero))SetCameraFocus(hero.transform.position);
}
/// <summary>
/// On the farm the stop goes through FarmSend; otherwise a stop message is sent only when logged in
/// with a socket. The pending-move flag is always cleared.
/// </summary>
public void StopMoving()
{
    if(InputBlocked)return;
    if(FarmActive)FarmSend("farm_stop",0f,0f,null,null,0,-1,null,-1L,0,0);
    else if(LocalId!=null&&socket)socket.Send("{\"type\":\"stop\"}");
    awaitingMove=false;
    if(MiniActive)destination.gameObject.SetActive(false);
}
/// <summary>
/// The focus is kept 4 units inside the map bounds, with mapMin/mapMax y used as world z, and its
/// height is set to Height at that point.
/// </summary>
public void SetCameraFocus(Vector3 focus)
{
    focus.x=Mathf.Clamp(focus.x,mapMin.x+4f,mapMax.x-4f);
    focus.z=Mathf.Clamp(focus.z,mapMin.y+4f,mapMax.y-4f);
    focus.y=Height(focus.x,focus.z);
    cameraFocus=focus;
}
void LateUpdate()
{
    float dt=Mathf.Min(Time.unscaledDeltaTime,.05f);
    // Focus source order: the mini-game local position, then the hero actor, and before login the
    // fixed entry focus.
    if(MiniActive&&followPlayer&&miniPresentation.LocalPosition(out Vector3 local))SetCameraFocus(local);
    else if(LocalId!=null&&followPlayer&&actors.TryGetValue(LocalId,out VillagerActor hero))SetCameraFocus(hero.transform.position);
    else if(LocalId==null)cameraFocus=entryFocus;
    // Frame-rate independent easing: at 60 fps, 1-e^(-10/60) ≈ 0.154, so about 15% of the
    // remaining gap closes each frame.
    renderedFocus.x=Mathf.Lerp(renderedFocus.x,cameraFocus.x,1f-Mathf.Exp(-10f*dt));
    renderedFocus.z=Mathf.Lerp(renderedFocus.z,cameraFocus.z,1f-Mathf.Exp(-10f*dt));
    // A running slide pan overrides the easing with a straight one-second lerp. It is cancelled
    // once a second has passed, following stops, or the mini-game ends.
    if(slidePanStart>=0f)
    {
        float t=Time.unscaledTime-slidePanStart;
        if(t>=1f||!followPlayer||!MiniActive)slidePanStart=-1f;
        else
        {
            renderedFocus.x=Mathf.Lerp(slidePanFrom.x,cameraFocus.x,t);
            renderedFocus.z=Mathf.Lerp(slidePanFrom.z,cameraFocus.z,t);
        }
    }
    float ground=Height(renderedFocus.x,renderedFocus.z);
    // Height is smoothed on its own (0.42 s, at most 14 units/s) so horizontal easing stays snappy
    // while bumps in the ground stay soft.
    renderedFocus.y=Mathf.SmoothDamp(renderedFocus.y,ground,ref heightVelocity,.42f,14f,dt);
    worldCamera.transform.SetPositionAndRotation(renderedFocus+CameraOffset,CameraAngle);
    worldCamera.ResetProjectionMatrix();
    // A negative near plane on the orthographic camera keeps geometry behind the camera position
    // rendered.
    worldCamera.nearClipPlane=-Mathf.Max(1f,cameraNearClipPadding);
    UpdateFogCamera();
    // Before login the view eases toward size 20, otherwise toward WorldZoom.
    worldCamera.orthographicSize=Mathf.Lerp(worldCamera.orthographicSize,LocalId==null?20f:WorldZoom,1f-Mathf.Exp(-6f*dt));
    // Reserves 201*BottomScale pixels at the bottom and 42*UiScale at the top for the HUD. At 1080
    // px with both scales 1, bottom ≈ 0.186, top ≈ 0.039 and the viewport height ≈ 0.775. Before
    // login the viewport covers the full screen.
    float bottom=LocalId==null?0f:201f*BottomScale/Screen.height;
    float top=LocalId==null?0f:42f*UiScale/Screen.height;
    worldCamera.rect=new Rect(0f,bottom,1f,1f-bottom-top);
    if(FarmActive)
    {
        FitFarmCameraToLandscape();
        UpdateFarmPreview();
    }
    UpdateAtmosphereCamera();
    UpdateQuestLine();
}
/// <summary>
/// The slide mini-game views 20% more area than the normal zoom.
/// </summary>
float WorldZoom=>miniPresentation is SlideNinjaPresentation?zoom*1.2f:zoom;
    /// <summary>
    /// True only for a logged-in player who may change class, is not busy, whose progress needs the
    /// introduction at the current level, with at least one class loaded and no farm, mini-game,
    /// arena or dungeon active.
    /// </summary>
    bool ClassIntroductionAvailable=>LocalId!=null&&(heroState?.canChange??false)&&!heroState.busy&&(heroState.progress?.NeedsClassIntroduction(localStats?.level??0)??false)&&heroCatalog?.classes?.Length>0&&!FarmActive&&!MiniActive&&!ArenaActive&&!DungeonActive;
    /// <summary>
    /// An open player trade also holds the guide back.
    /// </summary>
    bool NeedsClassListClick=>!classListVisited&&ClassIntroductionAvailable&&playerTrade==null;
    bool ShowingClassGuide=>NeedsClassListClick&&!OtherInputBlocked;
    /// <summary>
    /// The same rect is used for the guide arrow and for letting clicks through, so both stay
    /// aligned with the menu button.
    /// </summary>
    static Rect CharacterMenuRect(float width)=>TopMenuButtonRect(width/2f+130f,1);
    /// <summary>
    /// Sends only after the visit was seen, while the introduction is still available, with a
    /// socket, and at most once per two seconds. The message is built by substituting into braces,
    /// giving {"type":"hero_class_list_open"}.
    /// </summary>
    void ReportClassListVisit(){if(!classListVisited||!ClassIntroductionAvailable||!socket||Time.unscaledTime<nextClassListReport)return;socket.Send("{void}".Replace("void","\"type\":\"hero_class_list_open\""));nextClassListReport=Time.unscaledTime+2f;}
    /// <summary>
    /// Left-mouse events over the character button pass through untouched. Any other left release
    /// clears hotControl so a stuck drag ends, and the rest of the event goes to ConsumeModal.
    /// </summary>
    void FilterClassGuideInput(float width){Event e=Event.current;if(e.isMouse&&e.button==0&&CharacterMenuRect(width).Contains(e.mousePosition))return;if(e.type==EventType.MouseUp&&e.button==0)GUIUtility.hotControl=0;ConsumeModal();}
    void DrawClassGuide(float width)
    {
        // The 490×126 bubble is centred under the button with a 14-pixel gap.
        Rect menu=CharacterMenuRect(width),bubble=new Rect(menu.center.x-245f,menu.yMax+14f,490f,126f);
        Windows.Guide(bubble,menu,width,"Открыты классы персонажа","У каждого класса свои умения и характеристики. Нажми «Персонаж», чтобы открыть список и посмотреть, что умеет каждый класс.");
    }
void DrawHeroWindow(float w,float h)
{
    // A 1160×744 window centred and raised 45 pixels, over a 45% black dim. GUI.enabled is saved
    // in wasEnabled and restored on every exit path, since later drawing depends on it.
    Rect rect=DraggableWindow("hero",new Rect((w-1160f)/2,(h-744f)/2-45f,1160f,744f),64f,66f);FantasyGui.Fill(new Rect(0,0,w,h),new Color(0,0,0,.45f));bool wasEnabled=GUI.enabled;GUI.enabled=wasEnabled&&!confirmClass;
    Windows.Window(rect,"Персонаж",WowWindowKit.Seal.Character,false);
        if(Windows.Close(rect,true))
        {
            SetHeroOpen(false);
            GUI.enabled=wasEnabled;
            return;
        }
    // With three tabs, (1160-76)/3 ≈ 361.3 each plus two 6-pixel gaps fill from x+32 to x+1128,
    // leaving 32 pixels on both sides.
    float tabWidth=(rect.width-76)/CharacterTabs.Length;
    for(int i=0;i<CharacterTabs.Length;i++)if(Windows.Tab(new Rect(rect.x+32+(tabWidth+6)*i,rect.y+77,tabWidth,42),CharacterTabs[i],heroTab==i))heroTab=i;
    Rect body=new Rect(rect.x+32,rect.y+133f,rect.width-64,rect.height-211f);
        // Until stats, progress and the catalog have arrived, only a waiting label is shown.
        if(localStats==null||heroState?.progress==null||heroCatalog?.classes==null||heroCatalog.classes.Length==0)
        {
            ui.Label(body,"Получаем сведения о персонаже…",21,WowWindowKit.Cream,false,TextAnchor.MiddleCenter);
            GUI.enabled=wasEnabled;
            ConsumeModal();
            return;
        }
        Obvera.Dedicated.HeroClass cls=CurrentClass;
        // Also busy for a short local window after a request, before the server reports back.
        bool heroBusy=heroState.busy||Time.unscaledTime<heroRequestUntil;

        GUI.enabled=wasEnabled&&!confirmClass&&!heroBusy;

        // Tab 0 is the class view, tab 1 attributes, and any other index falls to skills.
        if(heroTab==0)DrawCharacterClass(body,cls);
        else if(heroTab==1)DrawHeroAttributes(body,cls);
        else DrawHeroSkills(body,cls);

        GUI.enabled=wasEnabled;bool inCombat=heroState.inCombat;
ui.Label(new Rect(rect.x+45,rect.yMax-62,rect.width-90,40f),
heroBusy?"Сохраняем изменения…":inCombat?"Ты в бою. Изменение развития недоступно.":"Свободных очков: "+heroState.freePoints,
17,inCombat?new Color(1,.65f,.43f):WowWindowKit.Cream,false,TextAnchor.MiddleCenter);
    // Drawn after GUI.enabled is restored, so the confirmation's own buttons stay active.
    if(confirmClass)DrawClassConfirmation(w,h);
ConsumeModal();
}
    void DrawCharacterClass(Rect body,Obvera.Dedicated.HeroClass current)
    {
        // Choose mode when there is no class yet or a change was started.
        bool choose=current==null||changingClass;
        // Keeps the card index valid, including -1 left by a failed FindIndex.
        heroCard=Mathf.Clamp(heroCard,0,heroCatalog.classes.Length-1);
        Rect stage=new Rect(body.x,body.y,566f,body.height);
        Windows.Panel(stage,false);
        if(choose)
        {
            DrawClassCarousel(stage);
            // Counted only on Repaint, so layout passes do not mark the list as visited.
            if(!classListVisited&&Event.current.type==EventType.Repaint&&ClassIntroductionAvailable){classListVisited=true;ReportClassListVisit();}
        }
        else DrawCurrentHero(stage,current);
        // In choose mode the sheet follows the card shown in the carousel.
        Obvera.Dedicated.HeroClass cls=choose?heroCatalog.classes[heroCard]:current;
        Rect sheetFrame=Rect.MinMaxRect(stage.xMax+12,body.y,body.xMax,body.yMax);
        Windows.Image(sheetFrame,"Parchment");
        DrawClassSheet(sheetFrame,cls);
        Rect action=new Rect(sheetFrame.center.x-123f,sheetFrame.yMax-68f,246f,40f);
        if(choose)
        {
            // Enabled only while canChange is true. Pressing it sends nothing; it opens the
            // confirmation, and clearing hotControl stops the press leaking into the dialog.
            if(Windows.Button(action,"Выбрать класс",false,heroState.canChange,17))
            {
                confirmedClassId=cls.id;
                confirmClass=true;
                GUIUtility.hotControl=0;
            }
        }
        else
        {
            // Seconds left before another change; never negative, so 0 means allowed.
            double remaining=Math.Max(0,heroState.progress.nextChangeAt-HeroNow);
            if(Windows.Button(action,"Изменить выбор",false,remaining<=0&&heroState.canChange,17))
            {
                changingClass=true;
                // The carousel opens on the current class, with animation and target equal so it
                // does not spin on open.
                heroCard=Array.FindIndex(heroCatalog.classes,c=>c.id==cls.id);
                heroCarousel=heroCarouselTarget=heroCard;
            }
        }
    }
    /// <summary>
    /// The target stays unwrapped for smooth animation while heroCard wraps into range: with 5
    /// classes, -1 becomes 4 and 7 becomes 2.
    /// </summary>
    void SelectHeroCard(int target)
    {
        int count=heroCatalog.classes.Length;
        heroCarouselTarget=target;
        heroCard=((target%count)+count)%count;
    }
    /// <summary>
    /// Cards shrink 18% per unit of offset, down to 64% at offset 2 or more. Offset 1 gives
    /// 203.4×260.8, shifted 210 pixels right and centred vertically, relative to the view's origin.
    /// </summary>
    static Rect HeroCarouselCard(Rect view,float offset)
    {
        float scale=1-Mathf.Min(2f,Mathf.Abs(offset))*.18f;
        float width=248f*scale,height=318f*scale;
        return new Rect((view.width-width)/2+offset*210f,(view.height-height)/2,width,height);
    }
}
}
