using UnityEngine;
using DRAVOLIN.Core;

namespace DRAVOLIN
{
    // Local memory of the battlefield: ground your side has seen stays lighter than ground
    // never seen. Computed on the CPU (small grid, refreshed on an interval), softened by a
    // blur and handed to the fog pass as a global texture.
    public class ExploredFog : MonoBehaviour
    {
        private static ExploredFog _instance;
        private ExploredMap _map;
        private Texture2D _tex;
        private byte[] _bytes;
        private Color32[] _pixels;
        private float _next;

        private static readonly int FogTexId=Shader.PropertyToID("_KKFogTex");
        private static readonly int FogOnId=Shader.PropertyToID("_KKFogOn");
        private static readonly int FogHalfId=Shader.PropertyToID("_KKFogHalf");
        internal static void ResetStatics(){_instance=null;}
        // UNSEEN reads darker and denser than the explored ground.
        public const float AlphaUnexplored=0.94f,AlphaExplored=0.55f;

        /// <summary>
        /// Null whenever the fog is inactive, so readers never sample an outdated map.
        /// </summary>
        public static Texture2D Texture=>_instance!=null&&_instance._active ? _instance._tex : null;
        private bool _active;

        private MatchState _matchSeen;
        private Team _teamSeen;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Create()
        {
            // No instance in batch mode, and none a second time. The object survives scene loads.
            if(_instance!=null||Application.isBatchMode)return;
            GameObject go=new GameObject("ExploredFog");
            Object.DontDestroyOnLoad(go);
            _instance=go.AddComponent<ExploredFog>();
        }

        private void Awake()
        {
            _map=ExploredMap.ForMap(ExploredMap.DefaultHalfWorld, ExploredMap.DefaultCell);
            _tex=new Texture2D(_map.Size,_map.Size,TextureFormat.RGBA32,false)
            {wrapMode=TextureWrapMode.Clamp,filterMode=FilterMode.Bilinear,name="ExploredFog",hideFlags=HideFlags.DontSave};
            _bytes=new byte[_map.Size*_map.Size];_pixels=new Color32[_bytes.Length];
            // Fog stays off until the first active frame has written a texture.
            Shader.SetGlobalFloat(FogOnId,0f);
        }

        private void OnDisable(){Shader.SetGlobalFloat(FogOnId,0f);}

        private void LateUpdate()
        {
            PlayerAvatar pa=PlayerAvatar.Local;
            MatchState ms=MatchState.Instance;
            // Active only for a red or blue player while the match has no winner.
            bool on=pa!=null&&ms!=null&&(pa.Team==Team.Red||pa.Team==Team.Blue)&&ms.Winner==Team.None;
            _active=on;

            // The fog wash only shows while the king is mounted and the gunslinger HUD is enabled.
            KingCommand kc=pa!=null?pa.GetComponent<KingCommand>():null;

            // The toggle is written every frame so mounting or dismounting shows at once. The
            // texture itself refreshes every 0.2 s.
            Shader.SetGlobalFloat(FogOnId,on&&kc!=null&&!kc.Descended&&!GunslingerHud.Disabled?1f:0f);if(!on)return;
            // A new match or a team switch wipes the memory and forces an immediate rebuild.
            if(ms!=_matchSeen||pa.Team!=_teamSeen){_map.Reset();_matchSeen=ms;_teamSeen=pa.Team;_next=0f;}
            if(Time.time<_next)return;_next=Time.time+0.2f;

            _map.BeginFrame();Team me=pa.Team;
            GameMap gm=GameMap.Instance;
            if(gm!=null)
            {
                Vector3 th=gm.Throne(me).position;_map.Reveal(th.x,th.z,FogRules.SightRadius(SightKind.Building)+15f);
                // A held farm keeps its fields revealed.
                if(gm.Ranch!=null&&ms.PointOwner(CapturePointId.Ranch)==me)
                    _map.Reveal(gm.Ranch.position.x,gm.Ranch.position.z,45f);
                // Holding the town centre reveals it.
                if(ms.DistrictOwner(DistrictId.Church)==me)
                {Vector3 tc=TownDistrict.TownCentre;_map.Reveal(tc.x,tc.z,110f);}
                if(ms.ScoutActive(me,out Vector3 sv))_map.Reveal(sv.x,sv.z,45f);
            }
            foreach(Unit u in Unit.All)
                if(u!=null&&u.Alive&&u.Team==me)
                {_map.Reveal(u.transform.position.x,u.transform.position.z,FogRules.SightRadius(FogView.SightOf(u)));}

            _map.ToBytes(_bytes);
            // The casts truncate: 0.55 × 255 = 140.25 becomes 140, and 0.94 × 255 = 239.7 becomes
            // 239.
            byte aE=(byte)(AlphaExplored*255f),aU=(byte)(AlphaUnexplored*255f);int n=_map.Size;
            // Blur pass: soft isotropic edges instead of square grid cells, on own float buffers.
            if(_alpha==null||_alpha.Length!=_bytes.Length){_alpha=new float[_bytes.Length];_tmp=new float[_bytes.Length];}
            // 255 (in sight) clears the fog completely, 128 (explored) uses the lighter alpha, and
            // any other value uses the unexplored alpha.
            for(int i=0;i<_bytes.Length;i++){byte v=_bytes[i];_alpha[i]= v==255?0:(v==128?aE:aU);}
            // Two radius-1 passes ≈ a radius-2 soft ring.
            for(int pass=0;pass<2;pass++){Blur(_alpha,_tmp,n,true);Blur(_tmp,_alpha,n,false);}
            for(int i=0;i<_bytes.Length;i++)
                _pixels[i]=new Color32(8,6,4,(byte)Mathf.Clamp(_alpha[i],0,255));
            // No mipmaps, and the texture stays readable so the next SetPixels32 still works.
            _tex.SetPixels32(_pixels);_tex.Apply(false,false);
            Shader.SetGlobalTexture(FogTexId,_tex);
            Shader.SetGlobalFloat(FogHalfId,_map.HalfWorld);
        }

        // Scratch buffers for the separable blur.
        private float[] _alpha,_tmp;
        private static void Blur(float[] src,float[] dst,int n,bool horizontal)
        {
            for(int y=0;y<n;y++)
                for(int x=0;x<n;x++)
                {
                    int i=y*n+x;
                    // At the border the centre cell stands in for the missing neighbour. For
                    // example, an edge cell of 239 next to 140 gives (239 + 239 + 140) / 3 = 206.
                    int a=horizontal?(x>0?i-1:i):(y>0?i-n:i);
                    int b=horizontal?(x<n-1?i+1:i):(y<n-1?i+n:i);
                    dst[i]=(src[a]+src[i]+src[b])/3f;
                }
        }
    }
}
