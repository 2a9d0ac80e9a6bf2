/*
 * Runs a two-on-two volleyball match as one Unity component. Awake builds the camera, lights,
 * court, ball, four athletes, target marker and HUD in code. Update drives a phase machine: Serve,
 * Toss, Rally, Point, then Serve again or Over. During a rally each frame finds who can reach the
 * ball and hits it, and fires the AI jumps that were scheduled earlier. Ball events (landing, net
 * contact, net crossing) award points or trigger Replan, which rebuilds one Plan per team.
 * SetMoveCommands, the marker, Hint, JumpCue and ActionLabel all read those plans together with
 * the shared Phase, PossessionTeam, Touches and lastToucher.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SiatkowkaDemo
{
	// Siatkówka: piłka leci w poprzek boiska (oś Z), a strony to przód i tył.
	public class Match : MonoBehaviour
	{
		public const int PointsToWin = 15;

		/// <summary>
		/// Indexed by team number 0 or 1. Awake adds exactly two athletes to each list, and Mate
		/// depends on Index being 0 or 1.
		/// </summary>
		public readonly List<Athlete>[] Teams = { new List<Athlete>(), new List<Athlete>() };
		public readonly int[] Score = new int[2];

		public Ball GameBall { get; private set; }
		public Athlete Human { get; private set; }
		public Phase Phase { get; private set; }
		public int ServingTeam { get; private set; }
		public int PossessionTeam { get; private set; } = -1; // -1 = dowolna strona
		/// <summary>
		/// Counts consecutive hits by PossessionTeam. The serve sets it to 3, so if the server's
		/// partner touched the ball next, DoHit would raise it to 4 and award the point to the
		/// other team.
		/// </summary>
		public int Touches { get; private set; }
		public bool Assist = true;
		public string Message { get; private set; } = "";

		public static readonly string[] TeamNames = { "POLSKA", "BRAZYLIA" };

		/// <summary>
		/// serverIndex chooses which of the serving team's two athletes serves. It changes only on
		/// a side-out in AwardPoint.
		/// </summary>
		public Athlete CurrentServer { get { return Teams[ServingTeam][serverIndex[ServingTeam]]; } }

		private readonly int[] serverIndex = new int[2];
		/// <summary>
		/// One plan per team. Replan clears and refills both after every hit, block or net contact.
		/// </summary>
		private readonly Plan[] plans = new Plan[] { new Plan(), new Plan() };

		// Co strona chce zrobić z obecną piłką.
		private class Plan
		{
			public Athlete Player;
			public HitKind Expect;
			public Vector3 Stand;            // gdzie ma tkwić
			/// <summary>
			/// When set, AiWantsHit refuses the ball and SetMoveCommands sends the player to Home
			/// instead of Stand.
			/// </summary>
			public bool LetGo;               // AI puszcza piłkę, która wyląduje w aucie
			public Athlete Blocker;
			public Vector3 BlockStand;
			/// <summary>
			/// JumpAt and BlockJumpAt are Time.time instants; -1 means no jump is scheduled.
			/// </summary>
			public float JumpAt = -1f;
			public float BlockJumpAt = -1f;

			/// <summary>
			/// Stand and BlockStand are not reset, but they are only read while Player or Blocker
			/// is set.
			/// </summary>
			public void Clear()
			{
				Player = null;
				Expect = HitKind.None;
				JumpAt = -1f;
				LetGo = false;
				Blocker = null;
				BlockJumpAt = -1f;
			}
		}

		/// <summary>
		/// Reach never lets this athlete touch the ball again. OnLanded and OnCrossNet use it to
		/// decide who is at fault.
		/// </summary>
		private Athlete lastToucher;
		/// <summary>
		/// One of "serve", "spike", "other" or "block". OnLanded uses it to pick the point message.
		/// </summary>
		private string lastAction = "";
		private float phaseTime;
		private float messageTime;
		/// <summary>
		/// Input buffer. Each frame with Action pressed sets it to 0.25 s, otherwise it counts
		/// down. Consumers set it to -1 so one press triggers only one action.
		/// </summary>
		private float actionBuffer = -1f;

		// Znacznik celu gracza.
		private Transform marker;
		private Renderer markerRenderer;
		private Material markerLow, markerHigh;

		private Athlete Mate(Athlete a)
		{
			return Teams[a.Team][1 - a.Index];
		}

		/// <summary>
		/// Maps a 2D vector onto the ground plane: x stays x, y becomes z.
		/// </summary>
		private static Vector3 Flat(Vector2 v)
		{
			return new Vector3(v.x, 0f, v.y);
		}

		private static Vector3 Ground(Vector3 v)
		{
			return new Vector3(v.x, 0f, v.z);
		}

		private void Awake()
		{
			Application.targetFrameRate = 60;
			Screen.autorotateToPortrait = false;
			Screen.autorotateToPortraitUpsideDown = false;
			Screen.autorotateToLandscapeLeft = true;
			Screen.autorotateToLandscapeRight = true;
			if (Application.isMobilePlatform)
				Screen.orientation = ScreenOrientation.AutoRotation;
			GameInput.TouchMode = Application.isMobilePlatform;

			SetupCameraAndLights();

			var root = new GameObject("Hala").transform;
			root.SetParent(transform, false);
			Court.Build(root);

			// Landed scores the rally, NetHit replans, and CrossingNet is a single delegate whose
			// bool result reports whether a block deflected the ball.
			GameBall = Ball.Create(transform);
			GameBall.Landed += OnLanded;
			GameBall.NetHit += Replan;
			GameBall.CrossingNet = OnCrossNet;

			Color red = new Color(0.82f, 0.10f, 0.14f), white = new Color(0.95f, 0.95f, 0.95f);
			Color gold = new Color(1.0f, 0.80f, 0.10f), blue = new Color(0.10f, 0.25f, 0.70f);
			Teams[0].Add(Athlete.Create(transform, 0, 0, true, "Ty", red, white));
			Teams[0].Add(Athlete.Create(transform, 0, 1, false, "Kowalski", red, white));
			Teams[1].Add(Athlete.Create(transform, 1, 0, false, "Silva", gold, blue));
			Teams[1].Add(Athlete.Create(transform, 1, 1, false, "Santos", gold, blue));
			Human = Teams[0][0];

			markerLow = Court.Mat(new Color(1f, 0.85f, 0.2f), 0.2f);
			markerHigh = Court.Mat(new Color(1f, 0.4f, 0.1f), 0.2f);
			GameObject go = Court.Shape(PrimitiveType.Cylinder, "Cel gracza", transform, Vector3.zero,
				new Vector3(0.7f, 0.003f, 0.7f), markerLow);
			marker = go.transform;
			markerRenderer = go.GetComponent<Renderer>();

			gameObject.AddComponent<Hud>().match = this;
		}

		private void Start()
		{
			StartMatch();
		}

		// Sprzęt jest kodem, nie ręczną konfiguracją sceny: to czyni plik
		// samowystarczalnym.
		private void SetupCameraAndLights()
		{
			// Every light already in the scene is destroyed first, so only the two directional
			// lights below remain.
			foreach (Light old in FindObjectsByType<Light>(FindObjectsSortMode.None))
				Destroy(old.gameObject);

			// Reuses the scene's main camera if there is one, otherwise creates a tagged camera
			// with an audio listener.
			Camera cam = Camera.main;
			if (cam == null)
			{
				GameObject go = new GameObject("Main Camera");
				go.tag = "MainCamera";
				cam = go.AddComponent<Camera>();
				go.AddComponent<AudioListener>();
			}
			cam.clearFlags = CameraClearFlags.SolidColor;
			cam.backgroundColor = new Color(0.06f, 0.07f, 0.10f);
			cam.fieldOfView = 50f;
			cam.nearClipPlane = 0.1f;
			cam.farClipPlane = 150f;
			cam.transform.position = new Vector3(0f, 5.8f, -17f);
			cam.gameObject.AddComponent<CameraRig>().match = this;

			Light key = new GameObject("Światło hali").AddComponent<Light>();
			key.transform.SetParent(transform, false);
			key.type = LightType.Directional;
			key.intensity = 1.1f;
			key.color = new Color(1f, 0.96f, 0.9f);
			key.shadows = LightShadows.Soft;
			key.transform.rotation = Quaternion.Euler(55f, -30f, 0f);

			Light fill = new GameObject("Doświetlenie").AddComponent<Light>();
			fill.transform.SetParent(transform, false);
			fill.type = LightType.Directional;
			fill.intensity = 0.35f;
			fill.shadows = LightShadows.None;
			fill.transform.rotation = Quaternion.Euler(35f, 150f, 0f);

			RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
			RenderSettings.ambientLight = new Color(0.4f, 0.42f, 0.48f);
			QualitySettings.shadowDistance = 45f;
		}

		// -------- przebieg meczu --------

		private void StartMatch()
		{
			// Also reached from the Restart input and from the Over phase. It resets score and
			// servers, then goes straight into a serve.
			Score[0] = Score[1] = 0;
			ServingTeam = 0;
			serverIndex[0] = serverIndex[1] = 0;
			Say("Mecz do 15 punktów", 2f);
			BeginServe();
		}

		private void BeginServe()
		{
			// Plans are cleared and touches reset, so nothing from the previous rally carries
			// over.
			Phase = Phase.Serve;
			phaseTime = 0f;
			PossessionTeam = -1;
			Touches = 0;
			lastToucher = null;
			foreach (Plan p in plans) p.Clear();

			Athlete server = CurrentServer;
			for (int t = 0; t < 2; t++)
			{
				float side = Court.Side(t);
				foreach (Athlete a in Teams[t])
				{
					Vector3 spot;
					if (t == ServingTeam)
						// Serwujący stoi za linią końcową, partner bliżej siatki.
						spot = a == server
							? new Vector3(UnityEngine.Random.Range(-2.5f, 2.5f), 0f, side * 9.8f)
							: new Vector3(a.Index == 0 ? 1.5f : -1.5f, 0f, side * 2.5f);
					else
						spot = new Vector3(a.Index == 0 ? 2.2f : -2.2f, 0f, side * 6f);
					// Home is set to the same spot, so AI athletes return here whenever no plan
					// assigns them a target.
					a.Place(spot);
					a.Home = spot;
				}
			}
			// UpdateServe re-holds the ball every frame, so it follows the server until the toss.
			GameBall.Hold(ServeHand(server));
		}

		private void Update()
		{
			// Caps the step at 1/30 s. A 0.1 s hitch moves athletes and ball by only 0.033 s,
			// keeping reach checks and net crossing from being skipped over.
			float dt = Mathf.Min(Time.deltaTime, 1f / 30f);
			GameInput.Update();

			if (GameInput.ToggleAssist)
			{
				Assist = !Assist;
				Say(Assist ? "Asysta włączona" : "Asysta wyłączona", 1.2f);
			}
			if (GameInput.Restart) StartMatch();
			actionBuffer = GameInput.Action ? 0.25f : actionBuffer - dt;
			phaseTime += dt;
			if (messageTime > 0f && (messageTime -= dt) <= 0f) Message = "";

			// Move commands come from the current plans before athletes tick, and the ball is
			// stepped before the phase logic, so reach tests use this frame's positions.
			SetMoveCommands();
			foreach (List<Athlete> team in Teams)
				foreach (Athlete a in team)
					a.Tick(dt);
			GameBall.Step(dt);

			switch (Phase)
			{
				case Phase.Serve: UpdateServe(); break;
				case Phase.Toss: UpdateToss(); break;
				case Phase.Rally: UpdateRally(); break;
				case Phase.Point:
					// The point pause lasts 2.3 s before the match either ends or starts the next
					// serve.
					if (phaseTime > 2.3f)
					{
						if (IsOver)
						{
							Phase = Phase.Over;
							phaseTime = 0f;
							int winner = Score[0] > Score[1] ? 0 : 1;
							Say("Koniec meczu! Wygrywa " + TeamNames[winner] + " "
								+ Score[winner] + ":" + Score[1 - winner], 9999f);
						}
						else BeginServe();
					}
					break;
				case Phase.Over:
					// The Over phase ignores presses during its first second, then a buffered
					// press restarts the match.
					if (actionBuffer > 0f && phaseTime > 1f) { actionBuffer = -1f; StartMatch(); }
					break;
			}
			UpdateMarker();
		}

		/// <summary>
		/// A team needs 15 points and a two-point lead. 15:13 ends the match, 15:14 continues,
		/// 16:14 ends it.
		/// </summary>
		private bool IsOver
		{
			get
			{
				int best = Mathf.Max(Score[0], Score[1]);
				return best >= PointsToWin && Mathf.Abs(Score[0] - Score[1]) >= 2;
			}
		}

		// -------- serwis i wystawa --------

		private Vector3 ServeHand(Athlete a)
		{
			return a.Pos + a.Forward * 0.35f + Vector3.up * 1.6f;
		}

		private void UpdateServe()
		{
			Athlete server = CurrentServer;
			GameBall.Hold(ServeHand(server));

			// A human press made near the end of the Point phase lasts at most 0.25 s, so it has
			// expired by the 0.3 s gate. The AI serves after 1.4 s.
			bool fire = server.Human ? actionBuffer > 0f && phaseTime > 0.3f : phaseTime > 1.4f;
			if (!fire) return;
			actionBuffer = -1f;

			// Wyrzut: piłka leci w górę, lekko przed serwującego.
			Vector3 up = new Vector3(0f, 4.6f, 0f) + server.Forward * 0.3f;
			GameBall.Launch(up, false);
			server.SetPose(Pose.Serve, 1.2f);
			Phase = Phase.Toss;
			phaseTime = 0f;
		}

		private void UpdateToss()
		{
			// The serve is struck once the tossed ball falls to 2.55 m or lower. After 2 s it is
			// struck wherever the ball is.
			bool atHitHeight = GameBall.Velocity.y < 0f && GameBall.Pos.y <= 2.55f;
			if (!atHitHeight && phaseTime < 2f) return;

			Athlete server = CurrentServer;
			// Server.SideSign points to the server's own half, so its negation aims the serve at
			// the opponents' half.
			float o = -server.SideSign;
			Vector3 target = server.Human ? AimFromInput(o, true) : AiServeTarget(o);
			GameBall.Launch(Ball.VelocityClearingNet(GameBall.Pos, target, 1.05f, 2.4f, 0.35f), true);
			server.SetPose(Pose.SpikeHit, 0.4f);
			PossessionTeam = server.Team;
			// Setting 3 here keeps Replan out of its own-team branch after the serve.
			Touches = 3;
			lastToucher = server;
			lastAction = "serve";
			Phase = Phase.Rally;
			phaseTime = 0f;
			Replan();
		}

		// -------- wymiana punktów --------

		private void UpdateRally()
		{
			// Zawodnicy, którzy mogą w tej chwili uderzyć.
			for (int t = 0; t < 2; t++)
				foreach (Athlete a in Teams[t])
				{
					// Team 0 is checked first, and the first athlete who both reaches the ball and
					// wants it hits it. The return allows at most one hit per frame.
					HitKind kind = Reach(a);
					if (kind == HitKind.None) continue;
					bool want = a.Human ? HumanWantsHit(a, kind) : AiWantsHit(a, kind);
					if (want) { DoHit(a, kind); return; }
				}

			// Zaplanowane wyskoki komputera: atak i blok.
			for (int t = 0; t < 2; t++)
			{
				Plan pl = plans[t];
				// Fires the AI attacker's jump planned by Replan. A successful Jump also sets the
				// spike wind-up pose.
				if (pl.Player != null && !pl.Player.Human && pl.Expect == HitKind.Spike && pl.JumpAt > 0f && Time.time >= pl.JumpAt)
				{
					pl.JumpAt = -1f;
					if (pl.Player.Jump()) pl.Player.SetPose(Pose.SpikePrep, 0.7f);
				}
				if (pl.Blocker != null && pl.BlockJumpAt > 0f && Time.time >= pl.BlockJumpAt)
				{
					pl.BlockJumpAt = -1f;
					// A planned blocker actually jumps 85% of the time.
					if (UnityEngine.Random.value < 0.85f && pl.Blocker.Jump()) pl.Blocker.SetPose(Pose.Block, 0.8f);
				}
			}

			// Gracz skacze na akcję, chyba że ma teraz przyjąć piłkę bez ataku.
			if (actionBuffer > 0f && !Human.Airborne)
			{
				Plan hp = plans[Human.Team];
				// The press is kept for the hit itself when the human is planned to receive with a
				// bump or overhead.
				if (hp.Player != Human || hp.Expect == HitKind.Spike)
				{
					actionBuffer = -1f;
					Human.Jump();
					// Near the net with the ball over the other half, the jump gets a block pose,
					// otherwise an attack pose.
					bool nearNet = Mathf.Abs(Human.Pos.z) < 2f && GameBall.Pos.z * Human.SideSign < 0f;
					Human.SetPose(nearNet ? Pose.Block : Pose.SpikePrep, 0.7f);
				}
			}
		}

		// Czy piłka jest w zasięgu danego zawodnika.
		private HitKind Reach(Athlete a)
		{
			// A ball that is more than 0.15 m into the opponent's half along z is out of reach.
			if (a == lastToucher) return HitKind.None;
			Vector3 bp = GameBall.Pos;
			if (bp.z * a.SideSign < -0.15f) return HitKind.None;

			if (a.Airborne)
			{
				// In the air only one spike per jump is allowed, with the ball above 2.1 m and
				// within 0.85 m of HandTop.
				if (!a.UsedJumpHit && bp.y > 2.1f && Vector3.Distance(bp, a.HandTop) < 0.85f)
					return HitKind.Spike;
				return HitKind.None;
			}

			Vector3 flat = bp - a.Pos;
			flat.y = 0f;
			float d = flat.magnitude;
			// On the ground the check is horizontal distance only. For example, a ball at 1.2 m
			// height and 1.1 m away gives Bump, while the same ball at 2 m height gives None
			// because Overhead needs d < 1.
			if (bp.y >= 1.5f && bp.y <= 2.6f && d < 1f) return HitKind.Overhead;
			if (bp.y >= 0.15f && bp.y < 1.5f && d < 1.3f) return HitKind.Bump;
			return HitKind.None;
		}

		private bool Coming(Athlete a)
		{
			// True when the ball is not rising faster than 0.5 m/s, or its z velocity along a's
			// SideSign exceeds 3 m/s.
			return GameBall.Velocity.y <= 0.5f || GameBall.Velocity.z * a.SideSign > 3f;
		}

		private bool HumanWantsHit(Athlete a, HitKind kind)
		{
			if (kind == HitKind.Spike) return true;  // atak z góry nie czeka na asystę
			if (actionBuffer > 0f) return true;      // gracz nacisnął akcję
			Plan pl = plans[a.Team];
			// With assist on, the planned receiver hits automatically. If a spike was planned, it
			// waits until the ball drops below 1.7 m, which keeps the jump attack possible.
			return Assist && pl.Player == a && Coming(a)
				&& (pl.Expect != HitKind.Spike || GameBall.Pos.y < 1.7f);
		}

		private bool AiWantsHit(Athlete a, HitKind kind)
		{
			Plan pl = plans[a.Team];
			// Only the planned player of that team may hit, and never when the plan lets the ball
			// go.
			if (pl.Player != a || pl.LetGo) return false;
			if (pl.Expect == HitKind.Spike && kind != HitKind.Spike)
				return GameBall.Velocity.y < 0f && GameBall.Pos.y < 1.8f;
			return kind == HitKind.Spike || Coming(a);
		}

		private void DoHit(Athlete a, HitKind kind)
		{
			actionBuffer = -1f;
			float o = a.SideSign;
			// A change of possession restarts the count, so the receiving team's first hit makes
			// Touches 1.
			if (PossessionTeam != a.Team) { PossessionTeam = a.Team; Touches = 0; }
			Touches++;
			lastToucher = a;
			// lastToucher is updated before this check, so Reach also excludes the faulting
			// athlete.
			if (Touches > 3) { AwardPoint(1 - a.Team, "Cztery odbicia!"); return; }

			Vector3 bp = GameBall.Pos;
			Vector3 velocity;
			if (kind == HitKind.Spike)
			{
				a.UsedJumpHit = true;
				Vector3 aim = a.Human ? AimFromInput(-o, false) : AiAttackTarget(a);
				velocity = Ball.VelocityClearingNet(bp, aim, 0.34f, 1.6f, 0.08f);
				a.SetPose(Pose.SpikeHit, 0.45f);
				lastAction = "spike";
				// The launch velocity is in m/s, so 20 m/s shows as 72 km/h; only attacks
				// above 55 km/h are announced.
				float kmh = velocity.magnitude * 3.6f;
				if (kmh > 55f) Say(string.Format("Atak {0:0} km/h", kmh), 0.9f);
			}
			else
			{
				a.SetPose(kind == HitKind.Bump ? Pose.Bump : Pose.Overhead, 0.5f);
				lastAction = "other";
				Vector3 off = bp - a.Pos; off.y = 0f;
				// A human without assist is less precise the further the ball is from them. 0.5 m
				// away gives an error radius of 0.25 + 0.3 = 0.55 m. Others get a random 0.1 to
				// 0.6 m.
				float error = a.Human && !Assist ? 0.25f + off.magnitude * 0.6f : UnityEngine.Random.Range(0.1f, 0.6f);
				Vector3 wobble = Flat(UnityEngine.Random.insideUnitCircle * error);

				if (Touches == 1)
				{
					// First touch: a pass toward x 0.5, 2.3 m high, kept 0.6 to 4 m into the
					// passer's own half, with an apex of at least 4.3 m.
					Vector3 pass = new Vector3(0.5f, 2.3f, o * 1.3f) + wobble;
					pass.z = ClampOwnSide(pass.z, o, 0.6f, 4f);
					velocity = Ball.VelocityViaApex(bp, pass, Mathf.Max(bp.y + 1.6f, 4.3f));
				}
				else if (Touches == 2)
				{
					Athlete mate = Mate(a);
					// Second touch: a set toward the wing the partner stands on. An AI partner
					// within 0.8 m of the centre gets a random wing.
					float mx = mate.Pos.x >= 0f ? 2.7f : -2.7f;
					if (!mate.Human && Mathf.Abs(mate.Pos.x) < 0.8f)
						mx = UnityEngine.Random.value < 0.5f ? 2.7f : -2.7f;
					Vector3 toss = new Vector3(mx, 3.0f, o * 0.9f) + wobble * 0.5f;
					toss.z = ClampOwnSide(toss.z, o, 0.5f, 2f);
					velocity = Ball.VelocityViaApex(bp, toss, 4.6f);
				}
				else
				{
					// Trzecie odbicie – przebicie w głąb boiska rywala.
					Vector3 back = new Vector3(UnityEngine.Random.Range(-3f, 3f), 0f, -o * UnityEngine.Random.Range(5f, 8f));
					velocity = Ball.VelocityClearingNet(bp, back, 1.2f, 2.6f, 0.4f);
				}
			}

			GameBall.Launch(velocity, true);
			Replan();
		}

		/// <summary>
		/// Clamps z into [min, max] on the half given by the sign of s. For example, s = -1 and z =
		/// -5 with max 4 gives -4.
		/// </summary>
		private static float ClampOwnSide(float z, float s, float min, float max)
		{
			return s < 0f ? Mathf.Clamp(z, -max, -min) : Mathf.Clamp(z, min, max);
		}

		// Uderzenie gracza człowieka: strzałki ustawiają piłkę "w bok" i w głąb.
		private Vector3 AimFromInput(float o, bool serve)
		{
			Vector2 m = GameInput.Move;
			// The stick x beyond a 0.2 deadzone is scaled by 3.8. With no input, a serve gets a
			// random x, and an attack goes to the side opposite the human's x. The +0.01 makes x =
			// 0 aim at -2.8.
			float x = Mathf.Abs(m.x) > 0.2f ? m.x * 3.8f
				: serve ? UnityEngine.Random.Range(-1.5f, 1.5f)
					    : -Mathf.Sign(Human.Pos.x + 0.01f) * 2.8f;
			// Pushing forward aims 8 m deep, pulling back aims 4 m for a serve or 2.8 m for an
			// attack, and the default is 6 m.
			float z = m.y > 0.35f ? 8f : m.y < -0.35f ? (serve ? 4f : 2.8f) : 6f;
			Vector2 err = UnityEngine.Random.insideUnitCircle * (serve ? 0.5f : 0.35f);
			return new Vector3(Mathf.Clamp(x + err.x, -4.3f, 4.3f), 0f, o * (z + err.y));
		}

		// AI atakuje w wolne pole – z dala od obrońców.
		private Vector3 AiAttackTarget(Athlete a)
		{
			float o = -a.SideSign;
			List<Athlete> opp = Teams[1 - a.Team];
			Vector3 best = Vector3.zero;
			float bestScore = -1f;
			// Six random candidates are scored by their distance to the nearest opponent plus up
			// to 1.5 of noise, and the highest score wins.
			for (int i = 0; i < 6; i++)
			{
				Vector3 c = new Vector3(UnityEngine.Random.Range(-3.9f, 3.9f), 0f, o * UnityEngine.Random.Range(1.5f, 8.4f));
				float gap = float.MaxValue;
				foreach (Athlete b in opp) gap = Mathf.Min(gap, Vector3.Distance(Ground(b.Pos), c));
				float s = gap + UnityEngine.Random.value * 1.5f;
				if (s > bestScore) { bestScore = s; best = c; }
			}
			// Czasem atak idzie bardzo szeroko, przy samej linii bocznej lub za nią.
			if (UnityEngine.Random.value < 0.1f) best.x = Mathf.Sign(best.x) * UnityEngine.Random.Range(4.8f, 5.8f);
			return best;
		}

		private static Vector3 AiServeTarget(float o)
		{
			Vector3 c = new Vector3(UnityEngine.Random.Range(-3.8f, 3.8f), 0f, o * UnityEngine.Random.Range(4f, 8.3f));
			// In 8% of AI serves the depth is replaced with 9.5 to 10.8.
			if (UnityEngine.Random.value < 0.08f) c.z = o * UnityEngine.Random.Range(9.5f, 10.8f);
			return c;
		}

		// -------- planowanie przyjęć i ataków --------

		// Miejsce i czas, w których piłka opadnie na daną wysokość.
		private bool TryContact(float height, out Vector3 point, out float time)
		{
			time = Ball.TimeToHeight(GameBall.Pos, GameBall.Velocity, height);
			point = time > 0f ? Ball.PositionAt(GameBall.Pos, GameBall.Velocity, time) : GameBall.Pos;
			return time > 0f;
		}

		/// <summary>
		/// Moves the stand point back by `back` into the team's own half and keeps it at least 0.4
		/// m from z = 0 on that side.
		/// </summary>
		private static Vector3 StandAt(Vector3 c, int team, float back)
		{
			float side = Court.Side(team);
			Vector3 s = new Vector3(c.x, 0f, c.z + side * back);
			s.z = side < 0f ? Mathf.Min(s.z, -0.4f) : Mathf.Max(s.z, 0.4f);
			return s;
		}

		// Kto i gdzie ma stać teraz – według tego, gdzie piłka będzie w chwili
		// uderzenia.
		private void Replan()
		{
			// Plans are cleared first. Outside a live rally nothing is planned, so everyone walks
			// to Home.
			foreach (Plan p in plans) p.Clear();
			if (Phase != Phase.Rally || !GameBall.Live) return;

			// Jeżeli ktoś właśnie uderzył i wiemy, co mamy przyjąć lub zaatakować.
			if (lastToucher != null && PossessionTeam == lastToucher.Team)
			{
				if (Touches == 1 || Touches == 2)
				{
					int team = PossessionTeam;
					float o = Court.Side(team);
					Athlete mate = Mate(lastToucher);
					Plan pl = plans[team];
					if (Touches == 1)
					{
						// Drugie odbicie: partner wystawia piłkę.
						if ((TryContact(2.2f, out Vector3 pt, out _) || TryContact(1f, out pt, out _))
							&& pt.z * o > -0.1f)
						{
							pl.Player = mate;
							pl.Expect = HitKind.Overhead;
							pl.Stand = StandAt(pt, team, 0.25f);
							if (!lastToucher.Human)
								lastToucher.Home = new Vector3(lastToucher.Pos.x >= 0f ? 2.7f : -2.7f, 0f, o * 3.8f);
							ReactDelay(team);
							return;
						}
					}
					else
					{
						if (TryContact(3f, out Vector3 pt2, out float t2) && pt2.z * o > -0.1f)
						{
							pl.Player = mate;
							pl.Expect = HitKind.Spike;
							pl.Stand = StandAt(pt2, team, 0.35f);
							// The attacker jumps 0.4 s before the ball reaches 3 m, and the
							// opposing blocker jumps 0.08 s after that.
							pl.JumpAt = Time.time + t2 - 0.4f;
							if (!lastToucher.Human)
								lastToucher.Home = new Vector3(Mathf.Clamp(lastToucher.Pos.x, -2f, 2f), 0f, o * 1.6f);
							PlanBlock(1 - team, pt2, pl.JumpAt + 0.08f);
							return;
						}
						else if (TryContact(1f, out Vector3 pt3, out _) && pt3.z * o > -0.1f)
						{
							pl.Player = mate;
							pl.Expect = HitKind.Bump;
							pl.Stand = StandAt(pt3, team, 0.4f);
							return;
						}
					}
				}
			}

			// W przeciwnym razie: przyjęcie piłki, która przeszła nad siatką.
			Vector3 bp = GameBall.Pos;
			// Fallback after a net crossing, serve or failed own-team prediction: the landing
			// point decides which team receives.
			float fall = Ball.TimeToHeight(bp, GameBall.Velocity, Ball.Radius);
			Vector3 at = Ball.PositionAt(bp, GameBall.Velocity, Mathf.Max(fall, 0f));
			int t = at.z < 0f ? 0 : 1;
			// A team that has already used three touches, such as the serving team after the
			// serve, is given no plan.
			if (PossessionTeam == t && Touches >= 3) return;

			float side = Court.Side(t);
			Vector3 goal = StandAt(TryContact(0.95f, out Vector3 g, out _) ? g : at, t, 0.4f);

			Athlete best = null;
			float bestT = float.MaxValue;
			foreach (Athlete x in Teams[t])
			{
				if (x == lastToucher) continue;
				// The receiver is whoever reaches the goal soonest, measured as distance divided
				// by MaxSpeed, excluding the last toucher.
				float d = Vector3.Distance(Ground(x.Pos), goal) / x.MaxSpeed;
				if (d < bestT) { bestT = d; best = x; }
			}
			Plan pl2 = plans[t];
			pl2.Player = best; pl2.Expect = HitKind.Bump; pl2.Stand = goal;
			// Piłka wyląduje w aucie – AI zwykle ją puszcza.
			pl2.LetGo = best != null && !best.Human && !Court.InCourt(at, 0.25f) && UnityEngine.Random.value < 0.85f;
			foreach (Athlete x in Teams[t])
				if (x != best) x.Home = new Vector3(goal.x > 0f ? -2.2f : 2.2f, 0f, side * 4.5f);

			// Drużyna po drugiej stronie wraca do ustawienia w obronie.
			List<Athlete> att = Teams[1 - t];
			float aside = Court.Side(1 - t);
			// The defending team keeps its current left/right order while dropping back to depth
			// 5.
			bool leftRot = att[0].Pos.x < att[1].Pos.x;
			att[0].Home = new Vector3(leftRot ? -2.2f : 2.2f, 0f, aside * 5f);
			att[1].Home = new Vector3(leftRot ? 2.2f : -2.2f, 0f, aside * 5f);
			ReactDelay(t);
		}

		// Blokujący ustawia się pod miejscem odbicia i skacze do ataku.
		private void PlanBlock(int team, Vector3 contact, float jumpAt)
		{
			float side = Court.Side(team);
			Athlete closest = null;
			// No block is planned for the human's team. The other athletes there, if AI, drop back
			// to depth 6 with a mirrored, scaled x.
			if (team != Human.Team)
				foreach (Athlete a in Teams[team])
					if (closest == null || Mathf.Abs(a.Pos.x - contact.x) < Mathf.Abs(closest.Pos.x - contact.x))
						closest = a;
			foreach (Athlete a in Teams[team])
				if (a != closest && !a.Human)
					a.Home = new Vector3(-contact.x * 0.4f, 0f, side * 6f);
			if (closest == null) return;

			Plan pl = plans[team];
			pl.Blocker = closest;
			pl.BlockStand = new Vector3(Mathf.Clamp(contact.x, -4f, 4f), 0f, side * 0.6f);
			pl.BlockJumpAt = jumpAt;
		}

		// Reakcja komputera nie jest natychmiastowa.
		private void ReactDelay(int team)
		{
			foreach (Athlete a in Teams[team])
				if (!a.Human)
					a.ReactUntil = Time.time + UnityEngine.Random.Range(0.1f, 0.25f);
		}

		// -------- sterowanie zawodnikami --------

		private void SetMoveCommands()
		{
			for (int t = 0; t < 2; t++)
			{
				Plan pl = plans[t];
				foreach (Athlete a in Teams[t])
				{
					// W czasie wymiany zawodnicy patrzą na piłkę.
					a.HasLookAt = Phase == Phase.Rally;
					a.LookAt = GameBall.Pos;

					// The server is frozen during Serve and Toss, so the ball held at ServeHand
					// stays in place.
					if ((Phase == Phase.Serve || Phase == Phase.Toss) && a == CurrentServer)
					{
						a.MoveCmd = Vector2.zero;
						continue;
					}

					if (a.Human)
					{
						Vector2 m = GameInput.Move;
						// Gdy gracz nie podaje kierunku, asysta prowadzi go
						// do miejsca przyjęcia.
						if (m.sqrMagnitude < 0.01f && Assist && Phase == Phase.Rally && pl.Player == a)
							m = Seek(a, pl.Stand);
						a.MoveCmd = m;
					}
					else if (Time.time < a.ReactUntil)
					{
						// Komputer jeszcze reaguje na poprzednie uderzenie.
						a.MoveCmd = Vector2.zero;
					}
					else
					{
						Vector3 goal = a.Home;
						if (Phase == Phase.Rally)
						{
							// The planned receiver goes to Stand unless the plan lets the ball go,
							// and the blocker goes to BlockStand. Everyone else goes to Home.
							if (pl.Player == a && !pl.LetGo) goal = pl.Stand;
							else if (pl.Blocker == a) goal = pl.BlockStand;
						}
						a.MoveCmd = Seek(a, goal);
					}
				}
			}
		}

		private static Vector2 Seek(Athlete a, Vector3 target)
		{
			Vector3 d = target - a.Pos;
			d.y = 0f;
			float dist = d.magnitude;
			if (dist < 0.05f) return Vector2.zero;
			// A unit direction scaled by distance / 0.7, capped at 1. At 0.35 m the command is
			// half speed, and within 0.05 m it is zero.
			return new Vector2(d.x, d.z) / dist * Mathf.Clamp01(dist / 0.7f);
		}

		// -------- reszta zasad --------

		private bool OnCrossNet(Vector3 at)
		{
			// A crossing beyond |x| 4.605 loses the point for the last toucher's team.
			if (Mathf.Abs(at.x) > 4.605f && lastToucher != null)
			{
				AwardPoint(1 - lastToucher.Team, "Poza antenką!");
				return false;
			}

			// Blok: piłka odbita od bloku wraca na stronę atakujących.
			int side = GameBall.Velocity.z > 0f ? 1 : 0;
			if (lastToucher == null || lastToucher.Team == side || at.y < 2.53f - 0.2f) return false;
			foreach (Athlete a in Teams[side])
			{
				if (!a.Airborne || Mathf.Abs(a.Pos.z) > 1.1f) continue;
				float top = a.JumpY + 2.52f;
				if (Mathf.Abs(at.x - a.Pos.x) > 0.75f || at.y > top) continue;
				// Only the first eligible athlete gets a chance, 80% for the human and 40% for AI.
				// A miss ends the check without trying the partner.
				if (UnityEngine.Random.value > (a.Human ? 0.8f : 0.4f)) return false; // puścił

				float o = Court.Side(side);
				Vector3 v = GameBall.Velocity;
				bool hard = UnityEngine.Random.value < 0.6f;
				// The ball is moved back to the attacking side. 60% of blocks send it down at 2
				// m/s with 45% of the reversed z speed, the rest send it up with 25%.
				GameBall.Pos = new Vector3(at.x, at.y, -o * 0.155f);
				GameBall.Velocity = new Vector3(v.x * 0.3f + UnityEngine.Random.Range(-1f, 1f),
					hard ? -2f : 2.5f, -v.z * (hard ? 0.45f : 0.25f));
				lastToucher = a;
				lastAction = "block";
				PossessionTeam = a.Team;
				// Zero touches means the block counts toward no team's three, and the attackers'
				// next hit starts a new count.
				Touches = 0;
				a.UsedJumpHit = true;
				Say("Blok!", 1f);
				Replan();
				return true;
			}
			return false;
		}

		private void OnLanded(Vector3 p)
		{
			if (Phase != Phase.Rally) return;
			int side = p.z < 0f ? 0 : 1;
			if (!Court.InCourt(p, Ball.Radius))
			{
				// Out of court: the last toucher's team loses the point, or the landing side's
				// team if nobody touched the ball.
				int winner = lastToucher != null ? lastToucher.Team : side;
				AwardPoint(1 - winner, "Aut!");
				return;
			}
			string how = "Piłka nie przeszła";
			// In court, the team on the landing side always loses. The message names the action
			// only when the last toucher was on the other team.
			if (lastToucher != null && lastToucher.Team != side)
				how = lastAction == "serve" ? "As serwisowy!" : lastAction == "spike" ? "Skuteczny atak!"
					: lastAction == "block" ? "Punktowy blok!" : "Piłka w boisku!";
			AwardPoint(1 - side, how);
		}

		private void AwardPoint(int winner, string why)
		{
			// Ignored outside Rally, so a second call in the same rally, such as a landing after a
			// four-touch fault, does not score twice.
			if (Phase != Phase.Rally) return;
			GameBall.Live = false;
			Score[winner]++;
			if (winner != ServingTeam)
			{
				ServingTeam = winner;
				// On a side-out the winning team also switches server. The first time team 1 wins
				// the serve, serverIndex[1] goes from 0 to 1.
				serverIndex[winner] = 1 - serverIndex[winner];
			}
			foreach (Plan p in plans) p.Clear();
			foreach (Athlete a in Teams[winner]) a.SetPose(Pose.Celebrate, 1.4f);
			Say(why + "\nPunkt dla: " + TeamNames[winner], 2.2f);
			Phase = Phase.Point;
			phaseTime = 0f;
		}

		private void Say(string text, float duration)
		{
			Message = text;
			messageTime = duration;
		}

		// Znacznik pokazuje dokładne miejsce, w którym zawodnik ma przyjąć
		// piłkę, i zmienia barwę przed atakiem z góry.
		private void UpdateMarker()
		{
			Plan pl = plans[Human.Team];
			bool show = Phase == Phase.Rally && pl.Player == Human;
			marker.gameObject.SetActive(show);
			if (!show) return;
			marker.position = new Vector3(pl.Stand.x, 0.01f, pl.Stand.z);
			markerRenderer.sharedMaterial = pl.Expect == HitKind.Spike ? markerHigh : markerLow;
			// The marker pulses by up to 12% at 8 radians per second. Its orange material marks a
			// planned spike.
			float pulse = 1f + 0.12f * Mathf.Sin(Time.time * 8f);
			marker.localScale = new Vector3(0.7f * pulse, 0.003f, 0.7f * pulse);
		}

		// Sygnał do wyskoku, gdy gracz ma atakować.
		public bool JumpCue
		{
			get
			{
				Plan pl = plans[Human.Team];
				// True from 0.3 s before the planned jump until 0.15 s after it, while the human
				// is still on the ground.
				return Phase == Phase.Rally && pl.Player == Human && pl.Expect == HitKind.Spike
					&& !Human.Airborne && pl.JumpAt > 0f && Time.time > pl.JumpAt - 0.3f && Time.time < pl.JumpAt + 0.15f;
			}
		}

		public string Hint
		{
			get
			{
				bool touch = GameInput.TouchMode;
				switch (Phase)
				{
					case Phase.Serve:
						return CurrentServer != Human ? "" : (touch ? "Joystick = kierunek, przycisk = zagrywka" : "Strzałki = kierunek, Spacja = zagrywka");
					case Phase.Over: return touch ? "Przycisk – nowy mecz" : "Spacja – nowy mecz";
					case Phase.Rally:
						Plan pl = plans[Human.Team];
						if (pl.Player == Human)
						{
							if (pl.Expect == HitKind.Spike)
								return JumpCue ? "SKACZ!" : "Atak: do pomarańczowego znacznika i wyskocz (kierunek = ruch)";
							return Assist ? "Przyjęcie – asysta prowadzi do znacznika" : "Do znacznika i akcja, gdy piłka jest blisko";
						}
						// Checks team 1 by number: shown once team 1 has made two touches.
						if (PossessionTeam == 1 && Touches == 2) return "Blok: stań przy siatce i wyskocz";
						return "";
				}
				return "";
			}
		}

		public string ActionLabel
		{
			get
			{
				if (Phase == Phase.Serve || Phase == Phase.Toss) return CurrentServer == Human ? "ZAGRYWKA" : "";
				if (Phase == Phase.Over) return "NOWY MECZ";
				Plan pl = plans[Human.Team];
				if (pl.Player == Human && pl.Expect != HitKind.Spike) return "ODBIJ";
				// Returned for every other case, including Point and rallies in which the human is
				// not the planned receiver.
				return "SKOK";
			}
		}
	}
}
