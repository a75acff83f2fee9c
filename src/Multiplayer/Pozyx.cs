/*
 * Replays recorded position-tracking data as moving player avatars and, when networked through
 * Photon, lets one client drive playback for the others. LoadData parses comma-separated POS and
 * FPS lines into a time-stamped list of Data records, and Update, on the master or offline client,
 * steps that list each frame through UpdatePlaying. Each record is routed by player id to a
 * Player, which creates or fetches its avatar object and smooths it towards the calibrated
 * position. The state machine in SetState/SetStateLocal shows, hides or clears players and is
 * mirrored to other clients by RPC, while non-master clients only apply positions received through
 * UpdatePlayers.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using Photon;

public class Pozyx : PunBehaviour
{
    [Header("Serial Port Settings")]
    [Tooltip("Uncheck to use OSC, check to use serial.")]
    public bool useSerial = true;

    [Tooltip("Whether to automatically select the device's serial port.")]
    public bool automaticSerialPortSelect = true;

    [Tooltip("Serial port to use. Only used if automatic port select is unchecked.")]
    public string serialPort = "COM1";

    /// <summary>
    /// Fallback source for LoadData when neither a stream nor a file name is given, which is the
    /// case for the call made in Start.
    /// </summary>
    public TextAsset dataAsset;
    /// <summary>
    /// Maps converted tracking coordinates into world space in SetPosAndGuessOrientation, and is
    /// the transform for the debug lines in DrawData.
    /// </summary>
    public Transform calibration;

    /// <summary>
    /// Singleton assigned in Awake; Player code reaches calibration and the parent transform
    /// through it.
    /// </summary>
    public static Pozyx self;
    /// <summary>
    /// Shared by all static helpers; it is created in Start, so GetPlayer and ClearPlayers must not
    /// run before then.
    /// </summary>
    public static List<Player> players;

    /// <summary>
    /// Set to true when this client broadcasts a state change while connected; connected clients
    /// where it is false skip playback in Update.
    /// </summary>
    public bool isMaster;
    public bool isTracking;

    List<Data> data;
    /// <summary>
    /// Serves two roles: a running timestamp while LoadData parses lines, then the playback clock
    /// in seconds.
    /// </summary>
    float curTime;
    /// <summary>
    /// Index of the next record UpdatePlaying has not yet applied.
    /// </summary>
    int curDataIndex;
    State state;

    public enum State { Disabled = 0, Live, Playing, Paused };

    /// <summary>
    /// One parsed sample: time in seconds from the start of the recording, the tracked id, and a
    /// position already converted by ToUnity.
    /// </summary>
    public class Data
    {
        public float time;
        public Type type;
        public string playerId;
        public UnityEngine.Vector3 vec;

        public Data(float _time, Type _type, string _playerId, Vector3 _vec)
        {
            time = _time;
            type = _type;
            playerId = _playerId;
            vec = _vec;
        }
    }

    public enum Type { Pos };

    /// <summary>
    /// Per-id avatar state; obj stays null until the avatar prefab is available, so every user
    /// checks it before touching the object.
    /// </summary>
    public class Player
    {
        public string id;
        public int index;
        public GameObject obj;
        public Animator avatar;
        public HeadController head;

        Vector3 _pos;
        Vector3 _oldPos;

        public Vector3 pos {
            get {
                return _pos;
            }
            // Keeps the avatar transform in step with the stored position whenever the object
            // exists.
            set {
                _pos = value;
                if (obj != null)
                {
                    obj.transform.position = _pos;
                }
            }
        }

        /// <summary>
        /// When no prefab is set the avatar is requested asynchronously and the object is only
        /// created in the callback; otherwise it is created immediately.
        /// </summary>
        public Player(string _id, int _index)
        {
            id = _id;
            index = _index;

            //Check if we are using the custom player prefab. If not, download the avatar prefab from the server.
            if (Multiplayer.self.playerPrefab == null)
            {
                AvatarHandler.RequestAvatar(OnRequestAvatarFinished, Pozyx.self);
            }
            else
            {
                CreatePlayerObject();
            }            
        }

        private void OnRequestAvatarFinished(bool state)
        {
            AvatarHandler avatarHandler = new AvatarHandler();
            if (state && avatarHandler.AvatarPrefab != null)
            {
                Multiplayer.self.playerPrefab = avatarHandler.AvatarPrefab;

                //Create the player avatar object after we got it from the server.
                CreatePlayerObject();
            }
        }

        //We use this function to wait to get the playerPrefab from the server before using it to instantiate.
        private void CreatePlayerObject()
        {
            // Parented under the Pozyx object so the avatars share its hierarchy.
            obj = GameObject.Instantiate(Multiplayer.self.playerPrefab, Pozyx.self.transform);
            avatar = obj.GetComponent<Animator>();
            head = obj.GetComponent<HeadController>();
        }

        public void SetPosAndGuessOrientation(Vector3 _pos)
        {
            float smoothTime = 0.3f; // in sec

            // Keeps the previous position in _oldPos, which UpdateAvatar compares against to
            // decide whether the avatar is walking.
            Vector3 p = _oldPos = pos;
            Vector3 q = Pozyx.self.calibration.TransformPoint(_pos);

            // The velocity starts from zero on every call, so each sample moves the avatar only
            // part of the way towards the target.
            Vector3 vel = Vector3.zero;
            pos = Vector3.SmoothDamp(p, q, ref vel, smoothTime);
            // A zero previous position means this is the first sample, so the avatar jumps
            // straight to the target instead of gliding in from the origin.
            if (p == Vector3.zero)
            {
                pos = q;
            }

            if (obj != null)
            {
                // Faces along the direction of travel by looking at a point extrapolated past the
                // target, e.g. p (1,0,1) and q (2,0,1) give (3,0,1), facing +x.
                obj.transform.LookAt(q + (q - p));
            }
        }

        public void UpdateAvatar()
        {
            if (obj == null)
            {
                return;
            }

            Vector3 newPos = obj.transform.localPosition;

            float speed = 0;
            // Animation speed is binary: 0.3 when the position changed since the last sample,
            // otherwise 0 for idle.
            if (_oldPos != newPos)
            {
                speed = 0.3f;
            }

            if (avatar != null)
            {
                avatar.SetFloat("Vertical", speed);
            }

            if (head != null)
            {
                head.heading = obj.transform.eulerAngles.y;
                head.pitch = obj.transform.eulerAngles.x;
            }
        }
    }

    /// <summary>
    /// Indexed by player index modulo six in DrawData, so player 7 gets cyan.
    /// </summary>
    static Color[] colors = new Color[] {
		Color.white, 
		Color.cyan, 
		Color.green,
		Color.yellow,
		Color.blue,
		Color.red
	};

    /// <summary>
    /// Timestamp step for POS lines that carry no time; an FPS line in the data replaces it.
    /// </summary>
    float frameTime = 1.0f / 13; // 13 FPS

    void Awake()
    {
        self = this;
        gameObject.SetActive(true);        

        // Each client assigns the same fixed view ID here in Awake, so RPCs sent from one client
        // reach this view on the others.
        photonView.viewID = 98;
    }

    void Start()
    {
        data = new List<Data>();
        players = new List<Player>();

        // Passing two nulls makes LoadData read from dataAsset.
        LoadData(null, null);
        SetState(state);
    }

    /// <summary>
    /// Logs every sample and the bounding box of all positions, which helps size the calibration
    /// transform.
    /// </summary>
    public void LogData()
    {
        Vector3 min, max;
        Utils.InitMinMax(out min, out max);

        Utils.Log("Pozyx data:");
        for (int i = 0; i < data.Count; i++)
        {
            Data datum = data[i];
            Utils.StretchBBox(ref min, ref max, datum.vec);
            Utils.Log(" ID " + datum.playerId + ": " + data[i].vec.ToString("f3"));
        }
        Utils.Log("Min " + min.ToString("f3") + ", max " + max.ToString("f3"));
        Utils.Log("Range " + (max - min).ToString("f3"));
    }

    public static Player GetPlayer(string id)
    {
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].id == id)
            {
                return players[i];
            }
        }

        // Unknown ids are created on first use; the index is the list size at that moment, so
        // indices follow first-seen order from 0.
        Player newPlayer = new Player(id, players.Count);
        players.Add(newPlayer);
        return newPlayer;
    }

    public static void ClearPlayers()
    {
        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].obj != null)
            {
                Destroy(players[i].obj);
            }
        }
        players.Clear();

        Multiplayer.self.RemovePlayer();
    }

    /// <summary>
    /// Swaps the y and z axes, scales by 1/1000 and flattens to the ground plane, e.g. (1500, 2000,
    /// 300) becomes (1.5, 0, 2).
    /// </summary>
    Vector3 ToUnity(Vector3 vec)
    {
        vec = new Vector3(vec.x, vec.z, vec.y) / 1000.0f;
        vec.y = 0; // Force the points to be in the same plane, since the range of motion is quite small
        return vec;
    }

    Vector3 ReadVector3(ref string[] fields, int index)
    {
        return ToUnity(new Vector3(
            float.Parse(fields[index + 0]),
            float.Parse(fields[index + 1]),
            float.Parse(fields[index + 2])));
    }

    /// <summary>
    /// Lines that match no known shape, including blank ones, return null and are dropped by
    /// LoadOneLine; bad numbers make the Parse calls throw.
    /// </summary>
    Data ReadData(string line)
    {
        Data datum = null;

        string[] fields = line.Split(',');
        if (fields[0] == "POS" && fields.Length == 5)
        {
            // Five fields: POS,id,x,y,z with no timestamp, so the time comes from curTime, e.g.
            // after FPS,10 three such lines get 0, 0.1 and 0.2.
            datum = new Data(curTime, Type.Pos, fields[1], ReadVector3(ref fields, 2));
            curTime += frameTime;
        }
        else if (fields[0] == "POS" && fields.Length == 6)
        {
            // Six fields: POS,time,id,x,y,z, where an integer time of 2500 becomes 2.5 seconds.
            datum = new Data(int.Parse(fields[1]) / 1000.0f, Type.Pos, fields[2], ReadVector3(ref fields, 3));
            curTime += frameTime;
        }
        else if (fields[0] == "FPS" && fields.Length == 2)
        {
            // Affects only the POS lines parsed after it, and also sets the loop padding used in
            // UpdatePlaying.
            frameTime = 1.0f / float.Parse(fields[1]);
        }

        return datum;
    }


    void LoadOneLine(string line)
    {
        Data datum = ReadData(line);
        if (datum != null)
        {
            data.Add(datum);
        }
    }

    /// <summary>
    /// Source priority is stream, then file name, then dataAsset; returns true only if at least one
    /// record was parsed.
    /// </summary>
    public bool LoadData(Stream stream, string fileName)
    {
        // Players are cleared first so ids from the previous data set get no avatars.
        ClearPlayers();
        data.Clear();
        curTime = 0;

        if (stream != null)
        {
            using (StreamReader sr = new StreamReader(stream))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    LoadOneLine(line);
                }
            }
        }
        else if (fileName != null)
        {
            using (StreamReader sr = new StreamReader(fileName))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    LoadOneLine(line);
                }
            }
        }
        else if (dataAsset != null)
        {
            string[] lines = dataAsset.text.Split('\n');
            foreach (string line in lines)
            {
                LoadOneLine(line);
            }
        }
        // Reset after parsing so playback starts from the beginning of the new data.
        curTime = 0;
        curDataIndex = 0;

        SetState(state);

        return data.Count > 0;
    }

    /// <summary>
    /// Draws each record to the next record of the same id, giving one coloured path per player;
    /// GetPlayer may create players as a side effect.
    /// </summary>
    public void DrawData()
    {
        for (int i = 0; i < data.Count; i++)
        {
            Data datum = data[i];
            Player player = GetPlayer(datum.playerId);

            for (int j = i + 1; j < data.Count; j++)
            {
                Data nextDatum = data[j];
                if (nextDatum.playerId == datum.playerId)
                {
                    Utils.DebugDrawLine(nextDatum.vec, datum.vec, colors[player.index % colors.Length], 0, calibration, false);
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Port numbers above 9 get the Windows device prefix, e.g. COM12 becomes \\.\COM12 while COM3
    /// is returned as it is.
    /// </summary>
    private string getCorrectCOMPortPath(string COMPortPath)
    {
        if (int.Parse(COMPortPath.Split('M')[1]) > 9)
        {
            return @"\\.\" + COMPortPath;
        }

        return COMPortPath;
    }

    public bool StartLive()
    {
        return true;
    }

    public void StopLive()
    {

    }

    public void UpdateLive()
    {

    }

    //PUN callback to set the state of the server's player tracking state.
    [PunRPC]
    public void OnSetState(byte _state)
    {
        // Applies the received state only locally, so a receiving client does not broadcast it
        // again.
        SetStateLocal((State)_state);
    }

    /// <summary>
    /// Applies the state here first, then, when connected, sends it to the other clients and makes
    /// this client the master.
    /// </summary>
    public void SetState(State _state)
    {
        SetStateLocal(_state);

        if (Multiplayer.isConnected) 
        {
            gameObject.GetComponent<PhotonView>().RPC("OnSetState", PhotonTargets.Others, (byte)_state);
            isMaster = true;
        }
    }

    public void SetStateLocal(State _state)
    {
        // The first switch leaves the current state and the second enters the new one, so the
        // order relative to the assignment matters.
        switch (state)
        {
            case State.Disabled:
                ShowPlayers(true);
                break;
            case State.Live:
                StopLive();
                break;
            case State.Playing:
                break;
            case State.Paused:
                break;
        }

        state = _state;

        switch (state)
        {
            // Disabling resets mastership, removes every avatar and rewinds the playback clock.
            case State.Disabled:
                isMaster = false;
                isTracking = false;  
                                
                ClearPlayers();
                ShowPlayers(false);
                RewindToStart();
                break;
            case State.Live:
                StartLive();
                break;
            case State.Playing:
                ShowPlayers(true);
                break;
            case State.Paused:
                ShowPlayers(false);
                break;
        }
    }

    void RewindToStart()
    {
        curTime = 0;
        curDataIndex = 0;
    }

    public void UpdatePlaying()
    {
        PhotonView view = gameObject.GetComponent<PhotonView>();

        if (data == null || data.Count == 0)
        {
            return;
        }

        // One extra frame is added after the last record so the final sample is shown before the
        // loop restarts.
        float playTime = data[data.Count - 1].time + frameTime;

        float newTime = curTime + UnityEngine.Time.deltaTime;
        // When time wraps past the end, e.g. 2.05 plus 0.1 with a length of 2.1 gives 0.05, the
        // index is rewound so the scan starts again.
        newTime %= playTime;
        if (newTime < curTime)
        {
            RewindToStart();
        }
        curTime = newTime;
        // Applies every record whose time has passed this frame; it relies on records being in
        // ascending time order.
        while (curDataIndex < data.Count && data[curDataIndex].time < curTime)
        {
            Player player = GetPlayer(data[curDataIndex].playerId);
            player.SetPosAndGuessOrientation(data[curDataIndex].vec);
            player.UpdateAvatar();
            curDataIndex++;

            //PUN here, updates players if POZYX network tracking is on.
            if (Multiplayer.isConnected && player.obj != null)
            {
                // Sends the smoothed position and rotation, so receivers only copy the transform
                // and do not recompute smoothing.
                view.RPC("UpdatePlayers", PhotonTargets.Others, player.id, player.pos, player.obj.transform.rotation);
                Debug.Log("PUN RPC: LOCAL, Updating client players.");
            }
        }
    }

    //PUN here, a master client sends out his local tracking calculations to all clients.
    [PunRPC]
    public void UpdatePlayers(string playerID, Vector3 pos, Quaternion rot)
    {
        // Marks this client as tracking because positions are arriving from the master.
        isTracking = true;
        if (Multiplayer.isConnected)
        {
            Debug.Log("Updating own players from master client.");			
            Player player = GetPlayer(playerID);
            // An update that arrives before the avatar object exists is dropped, although the
            // player entry is still created.
            if (player.obj == null)
            {
                return;
            }
            player.obj.transform.position = pos;
            player.obj.transform.rotation = rot;
            player.UpdateAvatar();
        }
    }

    public void ShowPlayers(bool show)
    {
        if(players.Count < 0)
        {
            return;
        }

        for (int i = 0; i < players.Count; i++)
        {
            if (players[i].obj != null)
            {
                players[i].obj.SetActive(show);
            }
        }
    }

    public bool DisconnectPozyxNetworkTracking()
    {
        bool disconnect = false;

        if (Multiplayer.isConnected)
        {
            // Asks for confirmation; only the Leave Pozyx button gives up mastership and removes
            // the avatars.
            PopupUtility.PopupParameters param = PopupUtility.CreateParameters();
            param.headerTitle   = "Hold On!";
            param.description   = "Changing pozyx state will disconnect you from Pozyx tracking data";
            param.btn1Str       = "Cancel";
            param.btn2Str       = "Leave Pozyx";
            param.btn2Method    = () =>
            {
                isMaster = false;

                ClearPlayers();
                ShowPlayers(false);

                disconnect = true;
            };
            PopupUtility.Show(param, false);
        }

        return disconnect;
    }

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.M))
        {
            Multiplayer.self.ShowPlayerTargets(!Multiplayer.self.isPlayerTargetsShown);
        }

        // Connected clients that are not master stop here and rely on UpdatePlayers RPCs for
        // avatar positions.
        if(Multiplayer.isConnected && !isMaster)
        {
            return;
        }

        switch (state)
        {
            case State.Live:
                UpdateLive();
                isTracking = true;
                break;
            case State.Playing:
                UpdatePlaying();
                isTracking = true;
                break;
            default:
                isTracking = false;
                break;
        }
    }
}
