// Part of the stand-in for the Unity engine: the stand-in's loop driver (our own type, not an engine class).
// The host and the tests run frames through it; it keeps the scene's objects, calls the scripts' messages by
// name, runs coroutines, Invokes and delayed destroys, and advances Time by a fixed step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
	public static class Engine
	{
		// Seconds a frame lasts on the game's clock.
		public static float frameStep = 1f / 60f;

		static string dataPath;

		// Whether Application.internetReachability reports a network; null asks the machine. A test sets it.
		public static bool? networkReachable;

		// Folder of Application.persistentDataPath (PlayerPrefs, logs); a test or the host may move it.
		public static string persistentDataPath
		{
			get
			{
				if (dataPath == null)
					dataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Game");
				Directory.CreateDirectory(dataPath);
				return dataPath;
			}
			set { dataPath = value; }
		}

		// Set by Application.Quit; Run stops after the frame in which it was asked.
		public static bool quitRequested { get; internal set; }

		internal static bool quitCancelled;
		internal static readonly List<GameObject> gameObjects = new List<GameObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<Coroutine> coroutines = new List<Coroutine>();
		static readonly List<InvokeCall> invokes = new List<InvokeCall>();
		static readonly List<KeyValuePair<Object, float>> destroys = new List<KeyValuePair<Object, float>>();
		static readonly Dictionary<(Type, string), MethodInfo[]> methodCache = new Dictionary<(Type, string), MethodInfo[]>();
		internal static readonly Dictionary<string, GameObject> resourcePrefabs = new Dictionary<string, GameObject>();
		static string pendingLevel;
		static AsyncOperation pendingLevelOp;
		static int pendingLevelFrame;

		class InvokeCall
		{
			public MonoBehaviour target;
			public string methodName;
			public float time;
		}

		// Runs one frame: Starts, Update, Invokes, coroutines, LateUpdate, OnGUI, end-of-frame
		// coroutines, level activation and delayed destroys; then advances Time.
		public static void Frame()
		{
			RunStarts();
			SendToStarted("Update");
			RunInvokes();
			foreach (Coroutine c in coroutines.ToArray())
				if (!c.done && c.ReadyInUpdate())
					Advance(c);
			SendToStarted("LateUpdate");
			SendToStarted("OnGUI");
			foreach (Coroutine c in coroutines.ToArray())
				if (!c.done && c.waitFor is WaitForEndOfFrame)
					Advance(c);
			// A level asked for in this frame is activated no sooner than the next one.
			if (pendingLevelOp != null && pendingLevelOp.allowSceneActivation && Time.frameCount > pendingLevelFrame)
			{
				AsyncOperation op = pendingLevelOp;
				pendingLevelOp = null;
				LoadLevelNow(pendingLevel);
				op.isDone = true;
				op.progress = 1f;
			}
			RunDestroys();
			Time.Advance(frameStep);
		}

		static void SendToStarted(string message)
		{
			foreach (MonoBehaviour mb in behaviours.ToArray())
				if (mb.live && mb.started)
					SendLifeMessage(mb, message);
		}

		// Runs frames until Application.Quit (then sends OnApplicationQuit) or maxFrames; gives the frames run.
		public static int Run(int maxFrames = int.MaxValue)
		{
			int n = 0;
			while (n < maxFrames)
			{
				Frame();
				n++;
				if (quitRequested && ApplicationQuits())
					break;
			}
			return n;
		}

		// Runs frames until the condition holds, the game quits or maxFrames have run; gives the condition.
		public static bool RunUntil(Func<bool> condition, int maxFrames)
		{
			for (int n = 0; n < maxFrames && !condition(); n++)
			{
				Frame();
				if (quitRequested && ApplicationQuits())
					break;
			}
			return condition();
		}

		// Sends OnApplicationQuit; the quit goes on unless a receiver calls Application.CancelQuit.
		static bool ApplicationQuits()
		{
			quitCancelled = false;
			quitRequested = false;
			SendToAll("OnApplicationQuit");
			// A cancelled quit waits for the next Application.Quit, which may come during these messages.
			if (quitCancelled)
				return false;
			quitRequested = true;
			PlayerPrefs.Save();
			return true;
		}

		// Makes an inactive object tree a prefab, as the editor's assets are: out of the scene (not found, not
		// updated, not destroyed by a level load), and copied active into the scene by Instantiate. Given a
		// path, Resources.Load returns it under that path, as an asset of the Resources folder. Its scripts hear
		// OnValidate, as the editor sends it when it saves an asset.
		public static GameObject Prefab(GameObject root, string resourcesPath = null)
		{
			root.isPrefab = true;
			if (resourcesPath != null)
				resourcePrefabs[resourcesPath] = root;
			foreach (Transform t in root.transform.SelfAndDescendants())
			{
				gameObjects.Remove(t.gameObject);
				foreach (Component c in t.gameObject.LiveComponents())
					if (c is MonoBehaviour)
						SendLifeMessage((MonoBehaviour)c, "OnValidate");
			}
			return root;
		}

		// Destroys every object and clears the loop, Time, the registries and the PlayerPrefs held in memory.
		public static void Reset()
		{
			foreach (GameObject go in gameObjects.ToArray())
				if (!go.destroyed && go.transform.parent == null)
					DestroyGameObject(go);
			gameObjects.Clear();
			behaviours.Clear();
			coroutines.Clear();
			invokes.Clear();
			destroys.Clear();
			resourcePrefabs.Clear();
			pendingLevel = null;
			pendingLevelOp = null;
			quitRequested = false;
			quitCancelled = false;
			Time.Reset();
			Application.Reset();
			PlayerPrefs.Forget();
		}

		// Messages

		// Methods of that name on the class or its bases, the most derived first.
		static MethodInfo[] FindMethods(Type type, string name)
		{
			(Type, string) key = (type, name);
			MethodInfo[] found;
			if (methodCache.TryGetValue(key, out found))
				return found;
			List<MethodInfo> list = new List<MethodInfo>();
			for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.Name == name && !m.IsGenericMethodDefinition)
						list.Add(m);
			found = list.ToArray();
			methodCache[key] = found;
			return found;
		}

		static object Call(object target, MethodInfo m, object[] args)
		{
			try
			{
				return m.Invoke(target, args);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			return null;
		}

		// Calls the message taking as many arguments as given, if the script has one; false if it has none.
		internal static bool SendLifeMessage(MonoBehaviour mb, string name, params object[] args)
		{
			foreach (MethodInfo m in FindMethods(mb.GetType(), name))
			{
				if (m.GetParameters().Length == args.Length)
				{
					Call(mb, m, args);
					return true;
				}
			}
			return false;
		}

		// Calls the method of that name with the value if it takes one, without it if it takes none.
		// Returns false when the script has no such method.
		internal static bool TryCall(MonoBehaviour mb, string name, object value, out object result)
		{
			result = null;
			MethodInfo[] ms = FindMethods(mb.GetType(), name);
			foreach (MethodInfo m in ms)
			{
				ParameterInfo[] ps = m.GetParameters();
				if (ps.Length == 1 && (value == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(value)))
				{
					result = Call(mb, m, new object[] { value });
					return true;
				}
			}
			foreach (MethodInfo m in ms)
			{
				if (m.GetParameters().Length == 0)
				{
					result = Call(mb, m, null);
					return true;
				}
			}
			return false;
		}

		internal static object CallMethod(MonoBehaviour mb, string name, object value)
		{
			object result;
			if (!TryCall(mb, name, value, out result))
				Debug.LogError("Method " + name + " not found on " + mb.GetType().Name);
			return result;
		}

		// SendMessage to every script of an active object (disabled scripts receive it too); a method that
		// returns IEnumerator runs as a coroutine.
		internal static bool SendMessageTo(GameObject go, string name, object value)
		{
			if (!go.activeInHierarchy)
				return false;
			bool received = false;
			foreach (Component c in go.LiveComponents())
			{
				MonoBehaviour mb = c as MonoBehaviour;
				object result;
				if (mb != null && TryCall(mb, name, value, out result))
				{
					received = true;
					if (result is IEnumerator)
						StartCoroutine(mb, (IEnumerator)result, name);
				}
			}
			return received;
		}

		internal static Type FindType(string className)
		{
			foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
				foreach (Type t in asm.GetTypes())
					if (t.Name == className && typeof(Component).IsAssignableFrom(t))
						return t;
			return null;
		}

		// Life cycle

		internal static void ComponentAdded(Component c)
		{
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb != null)
			{
				behaviours.Add(mb);
				RefreshBehaviour(mb);
			}
		}

		// Brings a script's state in line with its object and its enabled flag: Awake once the object is
		// active, then OnEnable / OnDisable; deactivating the object stops its coroutines.
		internal static void RefreshBehaviour(MonoBehaviour mb)
		{
			if (mb.destroyed)
				return;
			GameObject go = mb.gameObject;
			if (!mb.awoken && go.activeInHierarchy)
			{
				mb.awoken = true;
				SendLifeMessage(mb, "Awake");
				if (mb.destroyed)
					return;
			}
			bool active = go.activeInHierarchy;
			bool should = active && mb.enabledValue;
			if (should && !mb.live)
			{
				mb.live = true;
				SendLifeMessage(mb, "OnEnable");
			}
			else if (!should && mb.live)
			{
				mb.live = false;
				SendLifeMessage(mb, "OnDisable");
			}
			if (!active)
				StopCoroutines(mb, null);
		}

		internal static void RefreshActive(GameObject go)
		{
			foreach (Transform t in go.transform.SelfAndDescendants())
				foreach (Component c in t.gameObject.LiveComponents())
					if (c is MonoBehaviour)
						RefreshBehaviour((MonoBehaviour)c);
		}

		// Start for every live script not started yet, including those created by other Starts.
		static void RunStarts()
		{
			bool any = true;
			while (any)
			{
				any = false;
				foreach (MonoBehaviour mb in behaviours.ToArray())
				{
					if (mb.live && !mb.started && !mb.destroyed)
					{
						mb.started = true;
						any = true;
						SendLifeMessage(mb, "Start");
					}
				}
			}
		}

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			destroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
		}

		static void RunDestroys()
		{
			foreach (KeyValuePair<Object, float> d in destroys.ToArray())
			{
				if (d.Value <= Time.time)
				{
					destroys.Remove(d);
					if (d.Key)
						d.Key.DestroyNow();
				}
			}
		}

		static void Retire(MonoBehaviour mb)
		{
			if (mb.live)
			{
				mb.live = false;
				SendLifeMessage(mb, "OnDisable");
			}
			StopCoroutines(mb, null);
			invokes.RemoveAll(i => i.target == mb);
		}

		// OnDisable for the whole tree, then OnDestroy, then the objects equal null.
		internal static void DestroyGameObject(GameObject go)
		{
			if (go.destroyed)
				return;
			List<Transform> tree = new List<Transform>(go.transform.SelfAndDescendants());
			foreach (Transform t in tree)
				foreach (Component c in t.gameObject.LiveComponents())
					if (c is MonoBehaviour)
						Retire((MonoBehaviour)c);
			foreach (Transform t in tree)
				foreach (Component c in t.gameObject.LiveComponents())
					if (c is MonoBehaviour && ((MonoBehaviour)c).awoken)
						SendLifeMessage((MonoBehaviour)c, "OnDestroy");
			Transform parent = go.transform.parentValue;
			if (parent != null)
				parent.children.Remove(go.transform);
			foreach (Transform t in tree)
			{
				GameObject g = t.gameObject;
				foreach (Component c in g.components)
					Unregister(c);
				g.destroyed = true;
				gameObjects.Remove(g);
			}
		}

		internal static void DestroyComponent(Component c)
		{
			if (c.destroyed)
				return;
			if (c is Transform)
			{
				Debug.LogError("Can't destroy Transform component of '" + c.name + "'.");
				return;
			}
			MonoBehaviour mb = c as MonoBehaviour;
			if (mb != null)
			{
				Retire(mb);
				if (mb.awoken)
					SendLifeMessage(mb, "OnDestroy");
			}
			c.gameObject.components.Remove(c);
			Unregister(c);
		}

		// The component equals null from now on and leaves the loop's lists.
		static void Unregister(Component c)
		{
			c.destroyed = true;
			if (c is MonoBehaviour)
				behaviours.Remove((MonoBehaviour)c);
		}

		// Levels: nothing is loaded; what isn't kept across loads is destroyed.
		internal static AsyncOperation LoadLevelAsync(string name)
		{
			pendingLevel = name;
			pendingLevelOp = new AsyncOperation();
			pendingLevelFrame = Time.frameCount;
			return pendingLevelOp;
		}

		static void LoadLevelNow(string name)
		{
			foreach (GameObject go in gameObjects.ToArray())
				if (!go.destroyed && go.transform.parent == null && !go.keepOnLoad)
					DestroyGameObject(go);
			Application.loadedLevelName = name;
			Time.LevelLoaded();
		}

		// Coroutines

		internal static Coroutine StartCoroutine(MonoBehaviour mb, IEnumerator routine, string methodName)
		{
			if (!mb.gameObject.activeInHierarchy)
			{
				Debug.LogError("Coroutine couldn't be started because the the game object '" + mb.name + "' is inactive!");
				return null;
			}
			Coroutine c = new Coroutine(mb, routine, methodName);
			coroutines.Add(c);
			Advance(c);
			return c;
		}

		internal static void StopCoroutines(MonoBehaviour mb, string methodName)
		{
			foreach (Coroutine c in coroutines.ToArray())
			{
				if (c.owner == mb && (methodName == null || c.methodName == methodName))
				{
					c.done = true;
					coroutines.Remove(c);
				}
			}
		}

		// Runs a coroutine to its next wait; a yielded IEnumerator runs inside it as a sub-coroutine.
		static void Advance(Coroutine c)
		{
			while (!c.done)
			{
				if (c.stack.Count == 0)
				{
					Finish(c);
					return;
				}
				IEnumerator top = c.stack.Peek();
				bool more;
				try
				{
					more = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					Finish(c);
					return;
				}
				if (c.done)
					return;
				if (!more)
				{
					c.stack.Pop();
					continue;
				}
				object y = top.Current;
				IEnumerator sub = y as IEnumerator;
				if (sub != null)
				{
					c.stack.Push(sub);
					continue;
				}
				c.Wait(y);
				return;
			}
		}

		// Ends a coroutine and resumes those that wait for it.
		static void Finish(Coroutine c)
		{
			c.done = true;
			coroutines.Remove(c);
			foreach (Coroutine w in coroutines.ToArray())
				if (!w.done && w.waitFor == c)
					Advance(w);
		}

		// Invoke

		internal static void AddInvoke(MonoBehaviour mb, string methodName, float delay)
		{
			invokes.Add(new InvokeCall { target = mb, methodName = methodName, time = Time.time + delay });
		}

		internal static void CancelInvoke(MonoBehaviour mb, string methodName)
		{
			invokes.RemoveAll(i => i.target == mb && i.methodName == methodName);
		}

		static void RunInvokes()
		{
			foreach (InvokeCall i in invokes.ToArray())
			{
				if (i.time > Time.time || !invokes.Contains(i))
					continue;
				invokes.Remove(i);
				if (i.target && !SendLifeMessage(i.target, i.methodName))
					Debug.LogError("Trying to Invoke method: " + i.target.GetType().Name + "." + i.methodName + " couldn't be called.");
			}
		}

		// A message to every script.
		static void SendToAll(string message, params object[] args)
		{
			foreach (MonoBehaviour mb in behaviours.ToArray())
				if (!mb.destroyed)
					SendLifeMessage(mb, message, args);
		}
	}
}
