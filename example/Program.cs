// The start: builds the game's scene and runs its frames, as Unity would, and no more.
// Arguments: the game server's base URL, then one or more project paths.
using System;
using UnityEngine;

public static class Program
{
    const int c_maxFrames = 600;

    public static int Main(string[] args)
    {
        // Needs the URL and at least one project path. The exit code is 2 for wrong usage, 1 when
        // some loads did not finish, and 0 otherwise.
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: Example <game server URL> <project path>...");
            return 2;
        }
        IMGameFace.m_gameServerURL = args[0];
        GameObject game = new GameObject("Game");
        game.AddComponent<CBundleManifester>();
        game.AddComponent<CAssetLoader>();

        // Each project's callback lowers this by one, and the frame loop below waits for it to
        // reach zero. For example, three paths start it at 3.
        int waiting = args.Length - 1;
        CBundleManifester.Singleton.LoadVersions(() =>
        {
            for (int i = 1; i < args.Length; ++i)
            {
                string path = args[i];
                DataEditor.Ptr<DataEditor.ProjectObject> ptr = new DataEditor.Ptr<DataEditor.ProjectObject>();
                CAssetManager.Singleton.LoadProject(path, (po, param) =>
                {
                    // The count drops even when po is null, so a failed load still ends the wait
                    // and is printed as "no project".
                    waiting--;
                    string subProjects = po == null || po.m_referencedProjects == null ? "none" : string.Join(", ", po.m_referencedProjects.ConvertAll(r => r.m_resourcename));
                    Console.WriteLine("Project " + path + ": " + (po == null ? "no project" : po.GetType().FullName) + "; sub-projects: " + subProjects);
                }, ref ptr, game.transform);
            }
        });
        // The loads only move forward inside Host.Frame. The loop ends as soon as waiting reaches
        // 0, or after c_maxFrames (600) frames.
        for (int frame = 0; frame < c_maxFrames && waiting > 0; ++frame)
        {
            Host.Frame();
        }
        Host.Quit();
        if (waiting > 0)
        {
            Console.Error.WriteLine("Stopped after " + c_maxFrames + " frames: " + waiting + " project(s) did not load");
            return 1;
        }
        return 0;
    }
}
