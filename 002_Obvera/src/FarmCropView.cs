/*
 * Shows farm crops as models that change from a sprout to a ripe plant on a clock shifted by
 * ClockOffset, and answers which ripe crop a ray points at. SetPlants reconciles the displayed set
 * with a snapshot: it adds views for new plant ids, keeps existing ones, and destroys those that
 * are gone. A view is placed on top of its field's bounds. SetStage swaps in the sprout or ripe
 * prefab scaled to the bed. UpdateStages tracks the earliest pending readyAt, so LateUpdate
 * rescans only once that time is reached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Obvera.Dedicated;
using UnityEngine;

namespace Obvera
{
    public sealed class FarmCropView:MonoBehaviour
    {
        readonly Dictionary<string,PlantVisual> plants=new();
        readonly HashSet<string> confirmed=new();
        readonly List<string> removed=new();
        FarmShopCatalog catalog;
        double nextReady=double.PositiveInfinity;
        public double ClockOffset {get;set;}
        /// <summary>
        /// Realtime since startup plus ClockOffset. The same value is passed to Ready and compared
        /// with readyAt, so the offset has to put it on the scale that readyAt uses.
        /// </summary>
        public double Utc=>Time.realtimeSinceStartupAsDouble+ClockOffset;
        public IEnumerable<PlantVisual> Plants=>plants.Values;
        /// <summary>
        /// A plot takes a house while no building stands on it, and one more field while its
        /// fields number fewer than both the farm's field limit and the plot's six beds.
        /// </summary>
        public static bool HasHouseSlot(FarmBuilding[] buildings,string plotId)=>new FarmPlotOffer{id=plotId}.Available(buildings,false,0);
        public static bool HasFieldSlot(int limit,int count)=>count<Math.Min(limit,FarmPlotOffer.FieldCapacity);
        public sealed class PlantVisual
        {
            public FarmPlant plant;public Vector3 position;public float cellWidth;
            public GameObject model;public Bounds bounds;public bool ready;
        }
        public void SetPlants(FarmShopCatalog shop,FarmPlant[] snapshot,
            FarmPlotOffer[] plots,FarmBuilding[] buildings,FarmSettlementView settlement)
        {
            catalog=shop;confirmed.Clear();
            foreach(var plant in snapshot)
            {
                confirmed.Add(plant.id);
                if(plants.ContainsKey(plant.id))continue;
                var plot=Array.Find(plots,p=>p.id==plant.plotId);
                var field=Array.Find(buildings,b=>b.IsField&&b.plotId==plant.plotId&&b.slot==plant.bedSlot);
                // Plants without a matching plot, field building or field bounds are skipped. They
                // are still marked confirmed, so they are simply retried on the next snapshot.
                if(plot==null||field==null||!settlement.TryGetBounds(field,out var bounds))continue;
                float top=bounds.max.y;
                const float seedCellShare=.5f;
                var view=new PlantVisual{plant=plant,cellWidth=plot.BedWidth*seedCellShare,
                    position=new Vector3(plant.X(plot),top-.035f,plant.Z(plot))
                };
                plants.Add(plant.id,view);SetStage(view,plant.Ready(Utc));
            }
            // Ids missing from the snapshot are collected first and removed afterwards, because
            // the dictionary cannot change while it is being enumerated.
            removed.Clear();
            foreach(var pair in plants)
                if(!confirmed.Contains(pair.Key)){RemoveModel(pair.Value);removed.Add(pair.Key);}
            foreach(var id in removed)plants.Remove(id);
            UpdateStages();
        }
        void LateUpdate(){if(nextReady<=Utc)UpdateStages();}
        /// <summary>
        /// Ripens views whose time has come and sets nextReady to the smallest readyAt still
        /// pending, or to infinity when every plant is ripe.
        /// </summary>
        void UpdateStages()
        {
            double now=Utc;nextReady=double.PositiveInfinity;
            foreach(var view in plants.Values)
            {
                if(!view.ready&&view.plant.Ready(now))SetStage(view,true);
                if(!view.ready)nextReady=Math.Min(nextReady,view.plant.readyAt);
            }
        }
        void RemoveModel(PlantVisual view)
        {
            if(!view.model)return;
            view.model.SetActive(false);Destroy(view.model);view.model=null;
        }
        void SetStage(PlantVisual view,bool ready)
        {
            // When no seed or prefab is found, the default cube bounds (0.7 times the cell width,
            // centred 0.35 width up) remain, so RipeAt can still hit an empty cell.
            RemoveModel(view);view.ready=ready;
            var seed=catalog.seeds.Find(s=>s.offer.id==view.plant.seedId);
            var source=ready?seed?.ripe:seed?.sprout;
            var at=view.position;float width=view.cellWidth;
            view.bounds=new Bounds(at+Vector3.up*width*.35f,Vector3.one*width*.7f);
            if(!source)return;
            view.model=Instantiate(source,transform);
            view.model.name=view.plant.title+(ready?" (урожай)":" (росток)");
            var renderers=view.model.GetComponentsInChildren<Renderer>();
            foreach(var col in view.model.GetComponentsInChildren<Collider>())
                col.enabled=false;
            var box=renderers[0].bounds;
            for(int i=1;i<renderers.Length;i++)box.Encapsulate(renderers[i].bounds);
            float wanted=width*(ready?1.03f:.54f);
            float widest=Mathf.Max(.001f,box.size.x,box.size.z,box.size.y);
            // The largest side of the model's combined renderer bounds is scaled to 1.03 times the
            // cell width when ripe and 0.54 times when a sprout. For a cell width of 1 and a
            // 2-unit sprout model, the scale is 0.27.
            float scale=wanted/widest;
            var bottom=new Vector3(box.center.x,box.min.y,box.center.z);
            // Scaling about the bounds' bottom-centre puts that point exactly on at, so the model
            // sits on the field surface.
            view.model.transform.position=at+(view.model.transform.position-bottom)*scale;
            view.model.transform.localScale*=scale;
            view.bounds.Encapsulate(new Bounds(at+Vector3.up*box.size.y*scale*.5f,box.size*scale));
        }
        /// <summary>
        /// Returns the ripe plant whose bounds the ray enters nearest to its origin, or null when
        /// none is hit.
        /// </summary>
        public FarmPlant RipeAt(Ray ray)
        {
            PlantVisual best=null;float near=float.PositiveInfinity;
            foreach(var view in plants.Values)
                if(view.ready&&view.bounds.IntersectRay(ray,out var distance)
                    &&distance<near){near=distance;best=view;}
            return best?.plant;
        }
    }
}
