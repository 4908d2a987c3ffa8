/*
 * Draws the group panel and the hero skill bar in IMGUI, turns key presses and aimed mouse clicks
 * into skill-cast intents sent over the socket, and mirrors server state as rings, auras and
 * one-shot skill visuals. Server snapshots arrive through ApplyHero, which stores the view
 * together with the local time it came in. HeroNow extrapolates the server clock from that pair,
 * and every cooldown, cast bar and effect timer is compared against it. UseSkill either sends a
 * cast at once or sets aimingSkill; UpdateHeroInput then raycasts each frame, shows the aim ring
 * and sends the cast on left click. ApplyHeroVisuals reconciles the ring and aura dictionaries
 * with each message, creating missing entries and destroying ones the server no longer reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvera.Dedicated;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

namespace Obvera
{
    public partial class OnlineWorld : MonoBehaviour
    {
        /// <summary>
        /// Returns at once while the panel is hidden; otherwise draws the header every pass and the
        /// member list and invite controls only while expanded.
        /// </summary>
        private void DrawParty()
        {
            if (!PartyPanelVisible)
            {
                return;
            }
            // The previous GUI.enabled is saved here and restored on the last line, so the panel's
            // widgets go inert while chat is modal, a chat menu is open or another registered
            // window lies under the pointer.
            bool enabled=GUI.enabled;GUI.enabled=enabled&&!ChatModalBlocked&&!ChatMenuOpen&&!PointerOverOtherWindow("party");
            Rect r=PartyPanel;RegisterWindow("party",r,40f,40f);WarcraftWidgets.Panel(r);
            ui.Label(new Rect(r.x+12,r.y+3,r.width-58,38),"Группа · "+partyMembers.Length+" / 6",18,FantasyGui.LightGold,true,TextAnchor.MiddleLeft);
            if(WarcraftWidgets.Dropdown(new Rect(r.xMax-42,r.y+3,38,38),"",partyExpanded,ui)){partyExpanded=!partyExpanded;inputResumeFrame=Time.frameCount+1;}
            if(partyExpanded)
            {
                ui.Label(new Rect(r.x+60,r.y+44,r.width-80,22),"Участники",14,FantasyGui.LightGold,true,TextAnchor.MiddleLeft);
                Rect scrollArea=new Rect(r.x+10,r.y+69,r.width-20,r.height-153);
                // Content height is the larger of the view height and 52 px per member, so the
                // view scrolls only when the rows outgrow it; six members need 312 px.
                partyScroll=GUI.BeginScrollView(scrollArea,partyScroll,new Rect(0,0,scrollArea.width-18,Mathf.Max(scrollArea.height,partyMembers.Length*52)),false,false,GUIStyle.none,GUI.skin.verticalScrollbar);
                for(int i=0; i<partyMembers.Length; i++)
                {
                    // A member with no actor in the actors dictionary leaves e null, so the row
                    // shows the out-of-sight label and clicking it selects nothing.
                    ChatMemberView member=partyMembers[i];VillagerActor actor;actors.TryGetValue(member.id,out actor);SelectableEntity e=actor?actor.GetComponent<SelectableEntity>():null;
                    Rect row=new Rect(0,i*52,scrollArea.width-20,50);
                    WarcraftWidgets.Row(row,e&&selectedTarget==e,GUI.enabled&&row.Contains(Event.current.mousePosition));
                    // The class is found by matching the actor's skin; with no actor, no catalog
                    // or no match, the generic "villagerman" icon is drawn.
                    HeroClass cls=actor?heroCatalog?.classes.FirstOrDefault(c=>c.skin==actor.SkinId):null;
                    hud.Image(new Rect(row.x+5,row.y+5,40f,40f),cls?.icon??"villagerman");
                    string prefix=member.id==partyLeader?"★ ":"";ui.Label(new Rect(row.x+54,row.y+2,row.width-90,23),prefix+member.name+(member.id==LocalId?" (ты)":""),16,member.id==LocalId?FantasyGui.LightGold:Cream,true,TextAnchor.MiddleLeft);
                    if(e){ui.Bar(new Rect(row.x+54,row.y+28,row.width-62,16),e.Health,e.MaxHealth,new Color(.12f,.42f,.13f),e.Health+" / "+e.MaxHealth);}
                    else ui.Label(new Rect(row.x+54,row.y+26,row.width-60,20),"Вне видимости",13,Muted,false,TextAnchor.MiddleLeft);
                    // The star button appears only for the local leader on other members' rows,
                    // and the transfer intent carries the member's name, not the id.
                    if(partyLeader==LocalId&&member.id!=LocalId&&ui.Button(new Rect(row.xMax-36,row.y+2,32,23),"★",false,false,true,14))ChatSendIntent("party_transfer",null,null,member.name,null);
                    // This invisible row button stops short of the row's right end, where the star
                    // button sits, and selects only members whose entity is visible.
                    if(GUI.Button(new Rect(row.x,row.y,row.width-40f,row.height),GUIContent.none,GUIStyle.none)&&e){SelectTarget(e);inputResumeFrame=Time.frameCount+1;}
                }
                if(partyMembers.Length==0)ui.Label(new Rect(8,8,scrollArea.width-35,36),"Пригласи игрока по имени",15,Muted,false,TextAnchor.MiddleLeft);
                GUI.EndScrollView();
                float actionY=r.yMax-77;
                Rect nameRect=new Rect(r.x+12,actionY,r.width-24,28);
                // Marks chat typing on the mouse-down that lands on the name field, before the
                // field itself handles that event.
                if(GUI.enabled&&Event.current.type==EventType.MouseDown&&nameRect.Contains(Event.current.mousePosition)){chatTyping=true;}
                // The placeholder text is drawn only while the field is empty and does not have
                // keyboard focus.
                partyTarget=ui.Field(nameRect,partyTarget,"partyTarget",12);if(partyTarget.Length==0&&GUI.GetNameOfFocusedControl()!="partyTarget")ui.Label(new Rect(nameRect.x+8,nameRect.y,nameRect.width-16,nameRect.height),"Имя для приглашения",13,Muted,false,TextAnchor.MiddleLeft);
                // The same trimmed name feeds both the enable check and the sent invite, so
                // surrounding spaces never reach the server.
                if(ui.Button(new Rect(r.x+12,actionY+34,140,29),"Пригласить",false,false,GUI.enabled&&CanInvitePlayer(partyTarget.Trim()),13))ChatSendIntent("party_invite",null,null,partyTarget.Trim(),null);
                // With no members this button just hides the panel; with members it sends a leave
                // intent instead.
                if(ui.Button(new Rect(r.x+160,actionY+34,154,29),partyMembers.Length==0?"Закрыть":"Выйти из группы",false,false,GUI.enabled,13)){if(partyMembers.Length>0)ChatSendIntent("party_leave",null,null,null,null);else chatGroupPanel=false;inputResumeFrame=Time.frameCount+1;}
            }
            // Mouse and scroll events over the panel are consumed so controls handled later in the
            // same GUI pass do not react to them.
            if(GUI.enabled&&r.Contains(Event.current.mousePosition)&&(Event.current.isMouse||Event.current.type==EventType.ScrollWheel))Event.current.Use();
            GUI.enabled=enabled;
        }
        /// <summary>
        /// Opens the chat context menu for the selected villager when the player right-clicks
        /// inside the target panel; the local player, non-villagers and blocked UI are ignored.
        /// </summary>
        private void TargetPartyContext()
        {
            Event e=Event.current;
            if(!GUI.enabled||ChatModalBlocked||ChatMenuOpen||!selectedTarget||selectedTarget.Kind!=TargetKind.Player||selectedTarget.Id==LocalId||e.type!=EventType.MouseDown||e.button!=1||!TargetPanel.Contains(e.mousePosition))return;
            EndChatInput();
            chatMenuName=selectedTarget.DisplayName;
            chatMenuTargetOnly=true;
            chatMenuPosition=e.mousePosition;
            chatHelp=false;
            e.Use();
        }
        /// <summary>
        /// Server time moved forward by unscaled local time since the last snapshot; now 1000
        /// received at 50.0 reads 1002.5 at 52.5. Before any snapshot it is 0.
        /// </summary>
        private double HeroNow=>heroState==null?0:heroState.now+(Time.unscaledTime-heroReceivedAt);
        /// <summary>
        /// Null until both a catalog and a hero state exist and a class id in the catalog matches
        /// the progress.
        /// </summary>
        private HeroClass CurrentClass=>heroCatalog==null?null:heroCatalog.classes.FirstOrDefault(c=>c.id==heroState?.progress.classId);
        private void ApplyHero(HeroView view)
        {
            // A snapshot that carries no classes keeps the earlier catalog, so later partial views
            // do not wipe it.
            if(view==null)return;heroState=view;heroReceivedAt=Time.unscaledTime;
            if(view.catalog!=null&&view.catalog.classes!=null&&view.catalog.classes.Length>0)heroCatalog=view.catalog;
            // HeroSend sets heroRequestUntil one second ahead; a non-busy view clears it only
            // after 0.3 s have passed. A send at 10.0 gives 11.0, a view at 10.2 leaves it and one
            // at 10.4 clears it.
            if(!view.busy&&heroRequestUntil>0&&Time.unscaledTime>heroRequestUntil-.7f)heroRequestUntil=0;
        }
        private void SetHeroOpen(bool open)
        {
            // Opening or closing the hero window resets its tooltip and class-change flags, closes
            // the menu, quest book, professions, dialogue and trade, cancels aiming and drops
            // IMGUI hot and keyboard control.
            heroOpen=open;heroTooltip=null;confirmClass=false;changingClass=false;menuOpen=questBookOpen=professionsOpen=false;CloseDialogue();trade=null;aimingSkill=null;if(aimingRing)aimingRing.gameObject.SetActive(false);inputResumeFrame=Time.frameCount+1;GUIUtility.hotControl=0;GUIUtility.keyboardControl=0;
            foreach(HeroCardPreview preview in heroPreviews.Values)preview.SetVisible(open);
        }
        private void HeroSend(HeroIntent intent)
        {
            // Does nothing without a socket or a hero state; each intent is stamped with the
            // current build revision and opens the one-second request window.
            if(socket==null||heroState==null)return;
            intent.buildRevision=heroState.progress.revision;
            socket.Send(JsonUtility.ToJson(intent));
            heroRequestUntil=Time.unscaledTime+1f;
        }
        private string PrimaryAttribute(HeroClass c)
        {
            // Only "strength" and "agility" get their own label; any other attribute, or a class
            // whose category is missing, shows the intelligence label.
            HeroCategory cat=heroCatalog.categories.FirstOrDefault(t=>t.id==c.category);return cat?.damageAttribute=="strength"?"Сила":cat?.damageAttribute=="agility"?"Ловкость":"Интеллект";
        }
        private void DrawHeroModel(Rect r,HeroClass c)
        {
            // Previews are cached per class id and made once; a skin without a model caches
            // nothing, so the icon is drawn and creation is tried again next call.
            if(!heroPreviews.TryGetValue(c.id,out HeroCardPreview preview))
            {
                CharacterSkin skin=Skin(c.skin);
                if(skin&&skin.model)
                {
                    preview=new HeroCardPreview(skin,heroPreviews.Count,worldCamera);
                    heroPreviews[c.id]=preview;
                }
            }
            if(preview!=null)preview.Draw(r);else hud.Image(r,c.icon);
        }
        private static string SkillNumbers(HeroSkill s,int level)
        {
            // Levels are 1-based and the power, mana and cooldown arrays are read at level−1.
            // Damage power is a fraction, so 0.35 prints as 35%, while range power prints as
            // metres.
            int i=level-1;string detail=s.kind=="range"?"Дальность +"+s.power[i].ToString("0.##")+" м":s.kind=="armor"?FortitudeText(s,level):s.kind=="heal"||s.kind=="mana"?"Восстановление "+s.power[i].ToString("0.##")+"/с"+(s.kind=="heal"?" + рост от уровня":""):s.kind=="stealth"?"Невидимость "+s.duration+" с · PvP "+s.pvpDuration+" с":s.kind=="taunt"?"Провокация "+s.duration+" с · PvP: замедление "+(s.pvpMoveSlow*100).ToString("0")+"%":"Урон "+(s.power[i]*100).ToString("0")+"%"+(s.kind=="shrapnel"?" за тик":"");
            // Passive skills omit the mana and cooldown part.
            return detail+(s.passive?"":" · Мана "+s.mana[i]+" · Перезарядка "+s.cooldown[i]+" с");
        }
        private static string FortitudeText(HeroSkill skill,int rank)
        {
            return "Входящий физический урон −"+(skill.power[rank-1]*100).ToString("0")+"%";
        }
        private static string HeroEffectTitle(HeroSkill skill,HeroEffect effect)
        {
            // The effect level is shown out of 5, and armor skills add the damage-reduction line.
            return skill.name+" · "+effect.level+"/5"+(skill.kind=="armor"?"\n"+FortitudeText(skill,effect.level):"");
        }
        private static string Countdown(double seconds)
        {
            // A day or more shows whole days rounded up, so 90000 s prints 2; shorter spans print
            // hh:mm:ss with negatives clamped to zero.
            return seconds>=86400?Math.Ceiling(seconds/86400)+" дн.":TimeSpan.FromSeconds(Math.Max(0,seconds)).ToString(@"hh\:mm\:ss");
        }
        private LearnedSkill FindLearnedSkill(string id)
        {
            // Returns null when there is no state, no skill list or the id was never learned.
            LearnedSkill[] skills=heroState?.progress?.skills;if(skills!=null)foreach(LearnedSkill skill in skills)if(skill.id==id)return skill;return null;
        }
        private void DrawSkillBar(float w,float h)
        {
            // The tooltip is rebuilt every pass: a hovered cell or effect icon sets it, and it is
            // drawn after all cells.
            heroTooltip=null;
            // Cells 0–11 match the digit row and cells 12–17 match Shift with the first six digit
            // keys in UpdateHeroInput.
            for(int i=0;i<InventoryLayout.ActionSlots;i++)
            {
                Rect cell=ActionCell(w,h,i);string skillId=i<actionSlots.Length?actionSlots[i]:null;
                // Empty slots are skipped for input events but still get their frame and key label
                // on repaint.
                if(string.IsNullOrEmpty(skillId)&&Event.current.type!=EventType.Repaint)continue;
                HeroSkill s=string.IsNullOrEmpty(skillId)?null:HeroSkillDefinition(skillId);LearnedSkill entry=s==null?null:FindLearnedSkill(s.id);
                hud.ActionFrame(cell,ui);
                if(entry!=null)
                {
                    StartInventoryDrag(cell,s.id,s.icon,"action",i);
                    // The button is disabled during cooldown or when mana is short; UseSkill
                    // checks the same conditions again.
                    bool enabled=GUI.enabled;GUI.enabled=enabled&&!InputBlocked&&HeroNow>=entry.readyAt&&localStats!=null&&localStats.mana>=s.mana[entry.level-1];
                    if(hud.Command(cell,s.icon,aimingSkill==s.id))UseSkill(s);
                    GUI.enabled=enabled;
                    // The overlay counts whole seconds rounded up, so 2.1 s left shows 3.
                    if(HeroNow<entry.readyAt){FantasyGui.Fill(cell,new Color(0,0,0,.6f));hud.Text(cell,Math.Ceiling(entry.readyAt-HeroNow).ToString(),20,Cream,TextAnchor.MiddleCenter);}
                    if(cell.Contains(Event.current.mousePosition))heroTooltip=s.name+" · "+entry.level+"/5"+"\n"+s.description;
                }
                hud.Text(new Rect(cell.x+4,cell.y+2,cell.width-8,21),ActionKeys[i],15,Cream,TextAnchor.MiddleLeft);
            }
            // The cells need none of this data, but effects, tooltip and cast bar do, so they stop
            // here until state, catalog and stats exist.
            if(heroState==null||heroCatalog==null||localStats==null)return;
            DrawHeroEffects(w,h);
            if(heroTooltip!=null&&!InputBlocked)
            {
                // The height is measured for 460 px of text plus 36 px padding, and the tooltip
                // sits at the right, just above the HUD.
                float th=ui.Text(16,false,TextAnchor.MiddleLeft).CalcHeight(new GUIContent(heroTooltip),460)+36;Rect tip=new Rect(w-510,h-HudHeight-th-16,496,th);ui.Panel(tip,false);ui.Label(new Rect(tip.x+18,tip.y+18,460,th-36),heroTooltip,16,Cream,false,TextAnchor.UpperLeft);
            }
            // Progress is 1 − remaining/castSeconds scaled to 0–1000; a 2 s cast with 0.5 s left
            // gives 750. The .01 floor keeps an unknown or zero-length cast from dividing by zero.
            if(heroState.castEnds>HeroNow){float total=Mathf.Max(.01f,heroCatalog.skills.FirstOrDefault(s=>s.id==heroState.castSkill)?.castSeconds??.01f);ui.Bar(new Rect(w/2-170f,h-HudHeight-45,340,25),(int)(Mathf.Clamp01(1-(float)(heroState.castEnds-HeroNow)/total)*1000),1000,new Color(.85f,.65f,.2f),"Подготовка выстрела…");}
            if(aimingSkill!=null)Notice(w,h,HeroSkillDefinition(aimingSkill)?.target=="enemy"?"Укажи противника · ЛКМ — применить · ПКМ / Esc — отменить":"Укажи область · ЛКМ — применить · ПКМ / Esc — отменить");
        }
        private static string CreepEffectName(string id)
        {
            // Returns null for any other id, so DrawHeroEffects skips effects that are neither
            // creep effects nor hero skills.
            switch(id){case "ACvs":return "Яд гнолла";case "ACcs":return "Проклятие";case "ACpu":return "Очищение";case "cold":return "Охлаждение";case "ACf2":return "Ледяная броня";default:return null;}
        }
        private void DrawHeroEffects(float w,float h)
        {
            // Effects come from the visible local entity first, then from the hero progress, and
            // otherwise from an empty array.
            VillagerActor me=HeroSourceActor(LocalId);SelectableEntity entity=me?me.GetComponent<SelectableEntity>():null;HeroEffect[] effects=entity?.Effects??heroState.progress.effects??Array.Empty<HeroEffect>();
            Rect info=CharacterInfoRect(w,h);
            int n=0;
            foreach(HeroEffect effect in effects)
            {
                HeroSkill skill=HeroSkillDefinition(effect.id);string creepName=CreepEffectName(effect.id);if(skill==null&&creepName==null)continue;
                // Icons run rightward from the horizontal centre of the info panel, 39 px apart.
                Rect r=new Rect(info.x+12+(info.width-24)/2+(n++)*39,info.yMax-48,34,34);
                hud.Image(r,creepName!=null?"creep-"+effect.id:skill.icon);
                hud.Text(new Rect(r.x,r.yMax-17,r.width,20),Math.Ceiling(Math.Max(0,effect.expiresAt-HeroNow)).ToString(),14,Color.white,TextAnchor.MiddleCenter);
                if(r.Contains(Event.current.mousePosition))heroTooltip=creepName??HeroEffectTitle(skill,effect);
            }
        }
        private void UseSkill(HeroSkill s)
        {
            if(InputBlocked||heroState==null||s.passive)return;
            LearnedSkill learned=heroState.progress.skills.FirstOrDefault(a=>a.id==s.id);
            // Cooldown and mana are checked against the learned level's cost before anything is
            // sent.
            if(learned==null||HeroNow<learned.readyAt||localStats.mana<s.mana[learned.level-1])return;
            // Ground and enemy skills only enter aiming mode here; UpdateHeroInput sends the cast
            // once a point or enemy is clicked.
            if(s.target=="ground"||s.target=="enemy"){aimingSkill=s.id;awaitingMove=false;return;}
            aimingSkill=null;
            // Self skills target the local player, ally skills the selected villager or else the
            // local player, and all other skills the selected entity or null.
            string target=s.target=="self"?LocalId:s.target=="ally"?(selectedTarget&&selectedTarget.Kind==TargetKind.Player?selectedTarget.Id:LocalId):(selectedTarget?selectedTarget.Id:null);
            HeroSend(new HeroIntent{type="skill_cast",skillId=s.id,target=target});
        }
        private void UpdateHeroInput()
        {
            ReportClassListVisit();
            // B can still close an open gear window while input is blocked, but opens it only when
            // input is free.
            Keyboard k=Keyboard.current;if(k!=null&&k.bKey.wasPressedThisFrame&&(gearOpen||!InputBlocked))SetGearOpen(!gearOpen);
            UpdateAttackRangePreview();
            // Frame-rate independent easing; at 60 fps each frame closes about 18% of the
            // remaining gap.
            if(heroOpen)heroCarousel=Mathf.Lerp(heroCarousel,heroCarouselTarget,1-Mathf.Exp(-12*Time.unscaledDeltaTime));
            if(heroState==null||heroCatalog==null||InputBlocked)return;
            if(CurrentClass!=null&&k!=null)
            {
                KeyControl[] row={k.digit1Key,k.digit2Key,k.digit3Key,k.digit4Key,k.digit5Key,k.digit6Key,k.digit7Key,k.digit8Key,k.digit9Key,k.digit0Key,k.minusKey,k.equalsKey};
                // Digits 1–0, minus and equals map to slots 0–11; with Shift the first six map to
                // 12–17. A slot past the array yields null and casts nothing.
                for(int i=0;i<row.Length;i++)if(row[i].wasPressedThisFrame){int slot=k.shiftKey.isPressed&&i<6?12+i:i;HeroSkill item=HeroSkillDefinition(actionSlots.ElementAtOrDefault(slot));if(item!=null)UseSkill(item);}
            }
            if(aimingSkill==null||!Application.isFocused)return;
            // Escape, or a right click while the pointer is inside, cancels aiming without sending
            // anything.
            Mouse m=Mouse.current;if((k!=null&&k.escapeKey.wasPressedThisFrame)||(PointerInside()&&m.rightButton.wasPressedThisFrame)){aimingSkill=null;inputResumeFrame=Time.frameCount+1;return;}
            if(!AimPointer(out Vector2 pointer))return;
            HeroSkill skill=HeroSkillDefinition(aimingSkill);if(skill==null){aimingSkill=null;return;}string target=null;Vector3 destination=Vector3.zero;Ray ray=worldCamera.ScreenPointToRay(pointer);
            // Enemy skills need an entity under the ray; the ring is sized to that enemy's radius.
            if(skill.target=="enemy"){SelectableEntity enemy=PickSkillEnemy(ray);if(!enemy)return;ShowAimRing(enemy.transform.position,enemy.Radius,true);target=enemy.Id;}
            else
            {
                // Ground skills raycast up to 600 units against the movement mask, ignoring
                // triggers; a miss leaves the ring unchanged and sends nothing.
                if(!Physics.Raycast(ray,out RaycastHit hit,600,movementMask,QueryTriggerInteraction.Ignore))return;
                ShowAimRing(hit.point,skill.radius,false);destination=hit.point;
            }
            // The cast is sent only on the frame of the left click, using the target or point
            // found this frame; only x and z travel.
            if(m.leftButton.wasPressedThisFrame){HeroSend(new HeroIntent{type="skill_cast",skillId=skill.id,target=target,x=destination.x,z=destination.z});aimingSkill=null;aimPreviewDrawn=false;inputResumeFrame=Time.frameCount+1;}
        }
        private void ApplyHeroVisuals(ServerMessage msg)
        {
            SyncHeroAuras(msg.players);ApplySkillEvents(msg.skillEvents);
            HashSet<string> present=new HashSet<string>();
            foreach(SkillAreaView area in msg.skillAreas??Array.Empty<SkillAreaView>())
            {
                present.Add(area.id);
                if(!skillAreaRings.TryGetValue(area.id,out LineRenderer ring))
                {
                    // Each new area id gets its own ring, sized to its radius once at creation.
                    ring=MakeRing("Шрапнель — область",area.radius,new Color(1,.45f,.1f));skillAreaRings[area.id]=ring;
                }
                // Rings follow terrain height plus 0.08 so they stay visible above the ground.
                ring.transform.position=new Vector3((float)area.x,Height((float)area.x,(float)area.z)+.08f,(float)area.z);
            }
            // The keys are copied with ToArray because the loop removes from the dictionary it
            // reads.
            foreach(string id in skillAreaRings.Keys.Where(id=>!present.Contains(id)).ToArray())
            {
                Destroy(skillAreaRings[id].gameObject);skillAreaRings.Remove(id);
            }
        }
        private void ApplySkillEvents(SkillVisualEvent[] events)
        {
            if(events==null)return;
            foreach(SkillVisualEvent e in events)
            {
                if(!seenSkillEvents.Add(e.id))continue;
                // Only the latest 512 ids are remembered; the oldest is dropped from the set as
                // each new one is queued.
                skillEventOrder.Enqueue(e.id);while(skillEventOrder.Count>512)seenSkillEvents.Remove(skillEventOrder.Dequeue());
                if(mobs.TryGetValue(e.source,out MobVisual mobVisual))mobVisual.Spell(e.skill);
                // Each new event gets its own GameObject whose HeroEffectVisual is initialised
                // with this world and the event.
                GameObject go=new GameObject("Умение — "+e.kind);go.AddComponent<HeroEffectVisual>().Initialize(this,e);
            }
        }
        public HeroClass HeroClassForSkin(string skin)
        {
            HeroCatalog catalog=heroCatalog;return catalog==null?null:catalog.classes.FirstOrDefault(c=>c.skin==skin);
        }
        private void UpdateAttackRangePreview()
        {
            VillagerActor me=HeroSourceActor(LocalId);
            // The ring is hidden when there is no local actor, the hero is dead, class
            // confirmation is shown or rangeHoverFrame is older than this frame.
            if(!me||localStats==null||localStats.health<=0||Time.frameCount>rangeHoverFrame||confirmClass)
            {
                if(attackRangeRing)attackRangeRing.gameObject.SetActive(false);return;
            }
            if(!attackRangeRing)
            {
                // Created once and reused, then reshaped every frame.
                attackRangeRing=MakeRing("Дальность атаки",1,new Color(.35f,.85f,1,.85f));attackRangeRing.useWorldSpace=true;attackRangeRing.loop=true;attackRangeRing.positionCount=96;attackRangeRing.widthMultiplier=.05f;
            }
            attackRangeRing.gameObject.SetActive(true);
            Vector3 origin=me.transform.position;
            for(int i=0;i<96;i++)
            {
                // 96 points at attackRange around the hero, each set on terrain height plus 0.12.
                float angle=i*Mathf.PI*2/96,x=origin.x+Mathf.Cos(angle)*localStats.attackRange,z=origin.z+Mathf.Sin(angle)*localStats.attackRange;
                attackRangeRing.SetPosition(i,new Vector3(x,Height(x,z)+.12f,z));
            }
        }
        private void SyncHeroAuras(PlayerState[] players)
        {
            HashSet<string> present=new HashSet<string>();
            foreach(PlayerState player in players??Array.Empty<PlayerState>())
            {
                VillagerActor actor=HeroSourceActor(player.id);
                if(!actor||player.stats==null||player.stats.health<=0)continue;
                foreach(HeroEffect effect in player.effects??Array.Empty<HeroEffect>())
                {
                    // Only active armor, heal and mana effects get auras; expired ones are left
                    // out of the present set and removed below.
                    string kind=HeroSkillDefinition(effect.id)?.kind;if(kind!="armor"&&kind!="heal"&&kind!="mana"||effect.expiresAt<=HeroNow)continue;
                    string key=player.id+":"+effect.id;present.Add(key);
                    // A missing or destroyed aura is created again; if no prefab loads, nothing is
                    // stored and the next call tries again.
                    if(!heroAuras.TryGetValue(key,out HeroSpellVisual aura)||!aura)
                    {
                        HeroSpellVisual prefab=Resources.Load<HeroSpellVisual>("HeroEffects/Skills/"+kind+"-aura");
                        if(prefab)
                        {
                            aura=Instantiate(prefab,actor.transform);
                            aura.transform.localPosition=aura.anchor;
                            heroAuras[key]=aura;
                        }
                    }
                }
            }
            foreach(string key in heroAuras.Keys.Where(k=>!present.Contains(k)).ToArray())
            {
                // Destroys the aura object only if it still exists, but always removes the key.
                if(heroAuras[key])Destroy(heroAuras[key].gameObject);heroAuras.Remove(key);
            }
        }
        /// <summary>
        /// Harmful bleed effects use a bleeding icon; every other effect uses the skill's own icon.
        /// </summary>
        private static string EffectIcon(HeroSkill skill,HeroEffect effect){return effect.harmful&&skill.kind=="bleed"?"effect-bleeding":skill.icon;}
    }
}
