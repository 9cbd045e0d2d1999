// The host's part, played from the console: loads the plug-in as BepInEx does, raises Jotunn's event,
// places the piece as the game does, then lets a user move the camera, look at the piece, press E and
// draw frames. Start with -nographics to run as a dedicated server does.
using System;
using System.Globalization;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace GtaLaunchOracle
{
    /// <summary>
    /// Plays the host from the console: it loads the plug-in, lets Jotunn's event register the
    /// piece and prints it, then runs one command per input line until quit or end of input.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // Set before the plug-in exists and before the event is raised, so the piece is built
            // as on a server; the tests expect such a piece to have no child objects, only its
            // collider and interaction.
            if (args.Contains("-nographics")) SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            // In this host AddComponent runs the plug-in's Awake at once, and its config file is
            // read while it is constructed.
            var plugin = new GameObject("BepInEx_Manager").AddComponent<GtaLaunchOraclePlugin>();
            // The piece is registered only while this event is handled; raising it again adds
            // nothing, as the tests check.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            if (!PieceManager.Instance.Pieces.TryGetValue(GtaLaunchOraclePlugin.PieceName, out CustomPiece piece))
            {
                Console.WriteLine("No piece was registered.");
                return;
            }
            var config = piece.Config;
            Console.WriteLine("Piece " + piece.PiecePrefab.name + ": " + config.Name + " - " + config.Description);
            // With the defaults the tests expect, this line ends "needs 1 Wood (recovered)".
            Console.WriteLine("Table " + config.PieceTable + ", category " + config.Category + ", usage " + string.Join(" + ", config.Usage)
                + ", needs " + string.Join(", ", config.Requirements.Select(r => r.Amount + " " + r.Item + (r.Recover ? " (recovered)" : ""))));
            GameObject root = piece.PiecePrefab;
            PrintTree(root.transform, "");

            // The game places the piece at the origin, which enables it, and a camera looks at it.
            root.BroadcastMessage("OnEnable");
            // May be null, so the next line checks for that before asking whether it plays.
            ParticleSystem mist = root.GetComponentInChildren<ParticleSystem>();
            Console.WriteLine("Mist plays: " + (mist != null && mist.isPlaying));
            // Placed at (0, 0.5, 2), two units along +z from the piece at the origin and half a
            // unit up.
            Camera.main = new GameObject("Main Camera").AddComponent<Camera>();
            Camera.main.transform.localPosition = new Vector3(0f, 0.5f, 2f);
            CrystalInteriorFacing facing = root.GetComponentInChildren<CrystalInteriorFacing>();
            // Null if the plug-in added no AudioSource; use and hold then report that no sound
            // played.
            AudioSource audio = plugin.GetComponent<AudioSource>();
            var player = new GameObject("Player").AddComponent<Humanoid>();

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // An empty line gives the command "", which falls through to the list of commands.
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                string command = words.Length > 0 ? words[0] : "";
                // Needs exactly three numbers; text that float.Parse cannot read throws and ends
                // the program.
                if (command == "camera" && words.Length == 4)
                {
                    Camera.main.transform.localPosition = new Vector3(Number(words[1]), Number(words[2]), Number(words[3]));
                    Console.WriteLine("Camera at " + Camera.main.transform.position);
                }
                else if (command == "hover")
                {
                    var hoverable = root.GetComponent<Hoverable>();
                    Console.WriteLine("Hover name: " + hoverable.GetHoverName() + "\nHover text: " + hoverable.GetHoverText());
                }
                else if (command == "use" || command == "hold")
                {
                    // The host's AudioSource records the last clip played, so clearing it first
                    // leaves a clip only if this press played one.
                    if (audio != null) audio.clip = null;
                    // The second argument is true for hold; the tests show that a hold after a
                    // press returns false and does not restart the overlay.
                    bool used = root.GetComponent<Interactable>().Interact(player, command == "hold", false);
                    Console.WriteLine("Interact returned " + used + (audio == null || audio.clip == null ? ", no sound played"
                        : ", played " + audio.clip.name + " at volume " + audio.volume.ToString(CultureInfo.InvariantCulture)));
                }
                else if (command == "wait" && words.Length == 2)
                {
                    // Advances the clock the overlay fades by; for example use, then wait 2.5,
                    // then frame shows the first label at opacity 0.75.
                    Time.unscaledTime += Number(words[1]);
                    Console.WriteLine("Game time " + Time.unscaledTime.ToString(CultureInfo.InvariantCulture) + " s");
                }
                else if (command == "frame")
                {
                    // Cleared first, so only this frame's labels are listed.
                    GUI.Labels.Clear();
                    // LateUpdate turns the interior towards the camera before OnGUI draws the
                    // overlay from the plug-in's object.
                    root.BroadcastMessage("LateUpdate");
                    plugin.gameObject.SendMessage("OnGUI");
                    if (facing != null)
                        Console.WriteLine("Interior +z points " + facing.Pivot.forward + "; the camera is towards "
                            + (Camera.main.transform.position - facing.Pivot.position).normalized);
                    // Labels drawn in black are the outline copies; any label whose channels sum
                    // above zero is kept.
                    var shown = GUI.Labels.Where(l => l.color.r + l.color.g + l.color.b > 0f).ToList();
                    foreach (var label in shown)
                        Console.WriteLine("Label \"" + label.text + "\" in " + label.color + " at opacity " + label.color.a.ToString("0.00", CultureInfo.InvariantCulture));
                    if (shown.Count == 0) Console.WriteLine("No overlay drawn.");
                }
                else if (command == "quit")
                {
                    UnityEngine.Object.Destroy(plugin);
                    Console.WriteLine("Plug-in destroyed.");
                    return;
                }
                else Console.WriteLine("Commands: camera X Y Z | hover | use | hold | wait S | frame | quit");
            }
        }

        /// <summary>
        /// Reads with the invariant culture, so "0.5" parses whatever the machine's locale; bad
        /// text throws FormatException.
        /// </summary>
        private static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Prints one line per object and a dashed line for each of its components except the
        /// Transform, then recurses into the children with four more spaces of indent.
        /// </summary>
        private static void PrintTree(Transform transform, string indent)
        {
            Console.WriteLine(indent + transform.gameObject.name + " at " + transform.localPosition);
            foreach (Component component in transform.gameObject.GetComponents<Component>())
            {
                string detail = "";
                // Three indices make one triangle, so 36 indices print as 12 triangles; the first
                // UV is shown only when the mesh has any.
                if (component is MeshFilter filter)
                    detail = filter.sharedMesh.vertices.Length + " vertices, " + filter.sharedMesh.triangles.Length / 3 + " triangles"
                        + (filter.sharedMesh.uv.Length > 0 ? ", first UV " + filter.sharedMesh.uv[0] : "");
                else if (component is Renderer renderer)
                    detail = (renderer.sharedMaterial == null ? "no material" : renderer.sharedMaterial.name + ", queue " + renderer.sharedMaterial.renderQueue)
                        + (renderer.enabled ? ", enabled" : ", disabled");
                else if (component is BoxCollider box)
                    detail = "centre " + box.center + ", size " + box.size;
                if (!(component is Transform)) Console.WriteLine(indent + "  - " + component.GetType().Name + (detail == "" ? "" : ": " + detail));
            }
            for (int i = 0; i < transform.childCount; i++) PrintTree(transform.GetChild(i), indent + "    ");
        }
    }
}
