using System;

// Does the input helper's part: creates the guard for the owner's process id, hands it each
// event read from standard input (move X Y, down B, up B, release) and prints what Button returns.
class MinimizeGuardExample {
    static int Main(string[] args) {
        if (args.Length != 1) return 1;
        var guard = new MinimizeGuard(uint.Parse(args[0]));
        string line;
        while ((line = Console.ReadLine()) != null) {
            var words = line.Split(' ');
            switch (words[0]) {
                case "move": guard.Move(int.Parse(words[1]), int.Parse(words[2])); break;
                case "down": case "up": Console.WriteLine(guard.Button(int.Parse(words[1]), words[0] == "down")); break;
                case "release": guard.Release(); break;
            }
        }
        return 0;
    }
}
