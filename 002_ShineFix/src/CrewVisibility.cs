/*
 * Culls copies of crew objects with GPU occlusion queries against the camera's depth, and the
 * results arrive at least one frame late. Each frame, Prepare snapshots the camera. Visible then
 * collects a screen rectangle for each box that lies fully beyond the near plane, and answers from
 * the stored per-key state. BeforeCull builds a depth pyramid and a query texture into a command
 * buffer that runs after opaque geometry. AfterRender starts an asynchronous readback that
 * rewrites that state. Only one readback is in flight at a time, and generation and scene counters
 * drop results that no longer apply.
 */
using System.Collections.Generic; using UnityEngine; using UnityEngine.Rendering;
namespace ShineFix {
 internal sealed class CrewVisibility:MonoBehaviour{
  /// <summary>
  /// Per-key results from the last readback. InvalidateScene empties it, and so does a readback
  /// that failed or came back after a scene change.
  /// </summary>
  readonly Dictionary<object,State> states=new Dictionary<object,State>();
  readonly List<Query> candidates=new List<Query>(),submitted=new List<Query>();
  readonly List<RenderTexture> levels=new List<RenderTexture>();
  Camera camera,attached;View prepared,submittedView;InteriorView owner;Runtime runtime;Material material;
  CommandBuffer commands;RenderTexture result,pyramid;Texture2D queryData;float[] parameters;byte[] raw;
  /// <summary>
  /// pending stays true from the readback request until its callback runs. While it is set,
  /// BeforeCull submits nothing, so submitted is still the list that the readback values index
  /// into.
  /// </summary>
  bool pending,scheduled;int changedFrame=-1,generation,sceneVersion,submittedScene;internal int tested,occluded,lateReveals;
  void Awake(){owner=GetComponent<InteriorView>();runtime=GetComponent<Runtime>();Camera.onPreCull+=BeforeCull;Camera.onPreRender+=FinalView;Camera.onPostRender+=AfterRender;}
  internal void Prepare(Camera c){camera=c;prepared=new View(c);candidates.Clear();}
  internal bool Visible(object key,Bounds bounds,Plane[] planes){
   if(!Runtime.Options.cullCrewCopies||camera==null||!Finite(bounds))return true;
   // Expand grows the size by 0.2, so each face moves out by 0.1. The pixel rectangle and the
   // stored bounds both use this padded box.
   var original=bounds;bounds.Expand(.2f);
   if(!GeometryUtility.TestPlanesAABB(planes,bounds))return false;
   var viewMin=new Vector3(1,1,float.MaxValue);var viewMax=new Vector3(0,0,0);
   // Bits 0, 1 and 2 of i pick the sign on x, y and z, which visits all eight corners. viewMin.z
   // starts at MaxValue so that it ends as the nearest corner depth.
   for(int i=0;i<8;i++){var p=camera.WorldToViewportPoint(bounds.center+Vector3.Scale(bounds.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1)));viewMin=Vector3.Min(viewMin,p);viewMax=Vector3.Max(viewMax,p);}
   if(viewMin.z<=camera.nearClipPlane+.2f)return true; // Crossing the near plane requires exact geometry, not a conservative box.
   candidates.Add(new Query{key=key,bounds=bounds,near=viewMin.z,pixels=new Vector4(Mathf.Clamp01(viewMin.x)*camera.pixelWidth,Mathf.Clamp01(viewMin.y)*camera.pixelHeight,Mathf.Clamp01(viewMax.x)*camera.pixelWidth,Mathf.Clamp01(viewMax.y)*camera.pixelHeight)});
   // Returns false only when every condition fails. The key must have two consecutive occluded
   // readbacks, the newest no more than 2 frames old, taken from a view matching the current
   // camera, with padded bounds that still enclose the box. For example, a readback stored at
   // frame 100 hides the object at frame 102, but at frame 103 the object is shown again.
   State old;return changedFrame==Time.frameCount||!states.TryGetValue(key,out old)||old.visible||old.misses<2||Time.frameCount-old.frame>2||old.view==null||!old.view.Matches(camera)||!Contains(old.bounds,original);
  }
  static bool Contains(Bounds outer,Bounds inner){return outer.Contains(inner.min)&&outer.Contains(inner.max);}
  static bool Finite(Bounds b){var s=b.size;var c=b.center;return s.x>0&&s.y>0&&s.z>0&&!float.IsNaN(s.sqrMagnitude+c.sqrMagnitude)&&!float.IsInfinity(s.sqrMagnitude+c.sqrMagnitude);}
  internal void Forget(object key){states.Remove(key);InvalidateScene();}
  internal void InvalidateScene(){changedFrame=Time.frameCount;sceneVersion++;states.Clear();}
  void BeforeCull(Camera c){
   if(c!=camera)return;
   if(!owner.Exterior()||!Runtime.IsEnabled||!Runtime.Options.cullCrewCopies){Detach();return;}
   // Visible answered for the view captured in Prepare. If the camera has since changed, or the
   // scene changed this frame, those answers are stale, so the owner is asked to reveal the crew.
   // Each such case is counted in lateReveals.
   if(changedFrame==Time.frameCount||prepared==null||!prepared.Matches(c)){owner.RevealCrewForCamera();lateReveals++;}
   if(!Runtime.IsEnabled||!Runtime.Options.cullCrewCopies||pending||candidates.Count==0||!SystemInfo.supportsAsyncGPUReadback||!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.RFloat)||SystemInfo.copyTextureSupport==CopyTextureSupport.None){Detach();return;}
   var shader=runtime.ShaderNamed("ShineFix/WindowDepth");if(shader==null||shader.passCount<5){Detach();return;}
   if(material==null)material=new Material(shader);
   c.depthTextureMode|=DepthTextureMode.Depth;
   // The base tile is half the next power of two. For example, 1920x1080 gives 2048/2 by 2048/2,
   // which is 1024x1024. A width of 1 gives 0, which is clamped to 1.
   int tileWidth=Mathf.Max(1,Mathf.NextPowerOfTwo(c.pixelWidth)/2),tileHeight=Mathf.Max(1,Mathf.NextPowerOfTwo(c.pixelHeight)/2);
   if(levels.Count==0||levels[0].width!=tileWidth||levels[0].height!=tileHeight)Resize(tileWidth,tileHeight);
   // The result texture holds one texel per query. It only grows, to a power of two, and is never
   // shrunk.
   if(result==null||result.width<Mathf.NextPowerOfTwo(candidates.Count)){if(result!=null){result.Release();Destroy(result);}result=Texture(Mathf.NextPowerOfTwo(candidates.Count),1,"ShineFix crew results");}
   // The query texture has two rows of RGBA floats. Row 0 holds the pixel rectangle, and row 1
   // holds the near depth and the pyramid level, so it needs width*8 floats and four bytes for
   // each float.
   if(queryData==null||queryData.width!=result.width){if(queryData!=null)Destroy(queryData);queryData=new Texture2D(result.width,2,TextureFormat.RGBAFloat,false,true){name="ShineFix crew query parameters",filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};parameters=new float[result.width*8];raw=new byte[parameters.Length*4];}
   if(commands==null)commands=new CommandBuffer{name="ShineFix crew visibility"};
   commands.Clear();
   commands.SetGlobalVector("_CrewBaseSize",new Vector4(tileWidth,tileHeight,0,0));
   // Pass 2 fills the base level from the camera depth, and pass 3 halves each level into the
   // next. Each level is then copied into the matching mip of pyramid.
   commands.Blit(BuiltinRenderTextureType.None,levels[0],material,2);
   for(int i=1;i<levels.Count;i++)commands.Blit(levels[i-1],levels[i],material,3);
   for(int i=0;i<levels.Count;i++)commands.CopyTexture(levels[i],0,0,pyramid,0,i);
   commands.SetRenderTarget(result);commands.ClearRenderTarget(false,true,Color.clear);
   submitted.Clear();submitted.AddRange(candidates);submittedView=new View(c);submittedScene=sceneVersion;
   for(int i=0;i<submitted.Count;i++){
    var q=submitted[i];float size=Mathf.Max(q.pixels.z-q.pixels.x,q.pixels.w-q.pixels.y);
    // The level grows with the larger pixel span. For example, a span of 100 gives ceil(log2
    // 100)-1 = 6, and a span under 2 gives level 0.
    int level=Mathf.Clamp(Mathf.CeilToInt(Mathf.Log(Mathf.Max(2,size),2))-1,0,levels.Count-1);
    int o=i*4;parameters[o]=q.pixels.x;parameters[o+1]=q.pixels.y;parameters[o+2]=q.pixels.z;parameters[o+3]=q.pixels.w;
    o+=result.width*4;parameters[o]=q.near;parameters[o+1]=level;
   }
   // Apply(false,false) uploads the raw floats without rebuilding mipmaps and keeps the texture
   // readable for the next frame.
   System.Buffer.BlockCopy(parameters,0,raw,0,raw.Length);queryData.LoadRawTextureData(raw);queryData.Apply(false,false);
   commands.SetGlobalTexture("_ShineFixCrewDepth",pyramid);commands.SetGlobalTexture("_ShineFixCrewQueries",queryData);
   commands.SetGlobalVector("_CrewDepthTexel",new Vector4(1f/tileWidth,1f/tileHeight,tileWidth,tileHeight));
   commands.SetGlobalFloat("_CrewResultWidth",result.width);commands.SetGlobalFloat("_CrewQueryCount",submitted.Count);
   // Pass 4 draws over a width-by-1 viewport, so each query writes its own result texel.
   commands.SetViewport(new Rect(0,0,result.width,1));commands.DrawMesh(Quad,Matrix4x4.identity,material,0,4);
   // Restore global state before arbitrary PreRender/PostRender hooks.
   commands.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);commands.SetViewport(c.pixelRect);
   commands.SetViewProjectionMatrices(c.worldToCameraMatrix,c.projectionMatrix);
   // Removing the buffer from the previous camera first keeps it attached to only one camera.
   // AfterForwardOpaque runs once opaque depth exists.
   Detach();c.AddCommandBuffer(CameraEvent.AfterForwardOpaque,commands);attached=c;scheduled=true;
  }
  void FinalView(Camera c){
   if(c!=camera||!owner.Exterior())return;
   // The camera can still move between culling and rendering. The same check is repeated here, but
   // it is not counted.
   if(changedFrame==Time.frameCount||prepared==null||!prepared.Matches(c))owner.RevealCrewForCamera();
  }
  static Mesh quad;
  /// <summary>
  /// A quad spanning clip space from -1 to 1. UploadMeshData(true) frees the CPU copy once it has
  /// been uploaded.
  /// </summary>
  static Mesh Quad{get{if(quad==null){quad=new Mesh{name="ShineFix visibility quad",vertices=new[]{new Vector3(-1,-1,0),new Vector3(1,-1,0),new Vector3(-1,1,0),new Vector3(1,1,0)},uv=new[]{Vector2.zero,Vector2.right,Vector2.up,Vector2.one},triangles=new[]{0,2,1,2,3,1}};quad.UploadMeshData(true);}return quad;}}
  void AfterRender(Camera c){
   if(c!=attached||!scheduled||result==null)return;
   // token and version capture the state at submission. ResetQueries and InvalidateScene change
   // the counters, which makes the callback discard or clear its results.
   scheduled=false;pending=true;int token=generation,version=submittedScene;
   AsyncGPUReadback.Request(result,0,r=>{
    if(this==null||token!=generation)return;pending=false;
    if(r.hasError||version!=sceneVersion){states.Clear();return;}
    var values=r.GetData<float>(0);tested=submitted.Count;occluded=0;
    // An index past the returned data counts as visible. misses saturates at 2, which is the count
    // Visible needs before it hides an object.
    for(int i=0;i<submitted.Count;i++){State old;if(!states.TryGetValue(submitted[i].key,out old))states[submitted[i].key]=old=new State();bool visible=i>=values.Length||values[i]>.5f;old.misses=visible?0:Mathf.Min(2,old.misses+1);old.visible=visible;old.bounds=submitted[i].bounds;old.view=submittedView;old.frame=Time.frameCount;if(!visible)occluded++;}
   });
  }
  /// <summary>
  /// Returns null when the GPU texture cannot be created.
  /// </summary>
  static RenderTexture Texture(int width,int height,string name){var t=new RenderTexture(width,height,0,RenderTextureFormat.RFloat,RenderTextureReadWrite.Linear){name=name,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};if(!t.Create()){Destroy(t);return null;}return t;} 
  void Resize(int width,int height){foreach(var t in levels){t.Release();Destroy(t);}levels.Clear();if(pyramid!=null){pyramid.Release();Destroy(pyramid);}pyramid=new RenderTexture(width,height,0,RenderTextureFormat.RFloat,RenderTextureReadWrite.Linear){name="ShineFix max depth pyramid",useMipMap=true,autoGenerateMips=false,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};pyramid.Create();
   // Levels halve down to 1x1. For example, 1024x512 yields 11 levels, which matches the mip count
   // of pyramid.
   while(true){levels.Add(Texture(width,height,"ShineFix conservative depth"));if(width==1&&height==1)break;width=Mathf.Max(1,width/2);height=Mathf.Max(1,height/2);}}
  void Detach(){if(attached!=null&&commands!=null)attached.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque,commands);attached=null;}
  /// <summary>
  /// Bumping generation makes any in-flight callback return before it touches state.
  /// </summary>
  internal void ResetQueries(){generation++;pending=scheduled=false;states.Clear();candidates.Clear();Detach();prepared=null;}
  void OnDestroy(){Camera.onPreCull-=BeforeCull;Camera.onPreRender-=FinalView;Camera.onPostRender-=AfterRender;ResetQueries();if(commands!=null)commands.Release();foreach(var t in levels){t.Release();Destroy(t);}if(result!=null){result.Release();Destroy(result);}if(pyramid!=null){pyramid.Release();Destroy(pyramid);}if(queryData!=null)Destroy(queryData);if(material!=null)Destroy(material);}
  sealed class View{
   internal readonly Vector3 position;internal readonly Quaternion rotation;internal readonly Matrix4x4 projection;internal readonly int width,height;
   internal View(Camera c){position=c.transform.position;rotation=c.transform.rotation;projection=c.projectionMatrix;width=c.pixelWidth;height=c.pixelHeight;}
   /// <summary>
   /// Requires the same pixel size and projection, a position within 1e-4 units, and a rotation
   /// within 0.001 degrees.
   /// </summary>
   internal bool Matches(Camera c){return width==c.pixelWidth&&height==c.pixelHeight&&(position-c.transform.position).sqrMagnitude<1e-8f&&Quaternion.Angle(rotation,c.transform.rotation)<.001f&&projection==c.projectionMatrix;}
  }
  /// <summary>
  /// A new entry starts visible with no misses, so keys are shown until two occluded readbacks
  /// accumulate.
  /// </summary>
  sealed class State{internal Bounds bounds;internal View view;internal int frame=-100,misses;internal bool visible=true;}
  sealed class Query{internal object key;internal Bounds bounds;internal Vector4 pixels;internal float near;}
 }
}
