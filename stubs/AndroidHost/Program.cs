// The text device as a console program: starts the app and runs one command per line from standard input.
using AndroidDevice;

string data = "device-data", cloud = null;
for (int i = 0; i < args.Length; i++)
	switch (args[i]) {
		case "--data" when i + 1 < args.Length:
			data = args[++i];
			break;
		case "--cloud" when i + 1 < args.Length:
			cloud = args[++i];
			break;
		default:
			Console.Error.WriteLine("usage: AndroidHost [--data DIR] [--cloud URL]");
			return 2;
	}

using var device = new Device(data, typeof(SubTotal.App).Assembly, Console.Out) { CloudUrl = cloud };
device.Start();
while (Console.ReadLine() is string line) {
	if (line.Trim() == "quit")
		break;
	device.Run(line);
}
return 0;
