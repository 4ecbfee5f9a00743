/*
 * Reads key=value pairs from the .env file and turns them into two TypeScript environment modules,
 * one for the Angular app and one for the server. It then installs npm packages if they are
 * missing, ends every running node.exe, and starts the server and the Ionic app in separate cmd
 * windows. Last, it opens the editor. The env files are written before anything is launched, so
 * both processes start with the current values.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace avvia {
	class Program {
		/// <summary>
		/// Prefix for every path and cd target, so all paths resolve from the working directory.
		/// </summary>
		private const string DEBUG = @"./";

		static void Main() {
			Console.WriteLine("Avvio applicazione...\n");

			// Leggo il contenuto del file env, non va sul gitignore
			Dictionary<string,string> env = LeggiEnv();

			// Se non esiste la cartella node_modules installo i pacchetti
			InstallaNpm();

			// Scrivo environment per server
			ScriviEnvServer(env);

			// Scrivo environment per angular
			ScriviEnvAngular(env);

			Console.WriteLine("\n\nAvvio server e app...");
			// Chiudo tutte le istanze di node che potrebbero essere in esecuzione
			ChiudiServer();

			// Avvio server e app
			AvviaServer();
			AvviaApp();

			// Apertura visual studio code
			ApriCode();
		}

		private static void ScriviEnvAngular(Dictionary<string,string> env) {
			string _env = "";
			foreach (string key in env.Keys) {
				// Values go inside single quotes as they are, so PORT=3000 becomes "\tPORT:
				// '3000',".
				_env += "\t" + key + ": '" + env[key] + "',\n";
			}
			// Removes the comma and newline after the last entry; an empty .env leaves a length of
			// zero here, and Substring then throws.
			_env = _env.Substring(0, _env.Length - ",\n".Length);

			using ( StreamWriter outputFile = new StreamWriter(DEBUG + "./src/environments/environment.ts", false)) {
				outputFile.Write("export const environment = {\n\tproduction: false,\n" + _env + "\n};");
			}

			Console.WriteLine("- File environment Angular scritto\n");
		}

		private static void ChiudiServer() {
			ProcessStartInfo stop = new ProcessStartInfo {
				FileName = "cmd.exe",
				Arguments = "/C taskkill /F /IM node.exe"
			};

			// Waits for taskkill so old node processes are gone before the new ones start.
			Process.Start(stop).WaitForExit();
		}

		private static void InstallaNpm() {
			if (Directory.Exists(DEBUG + "./node_modules")) {
				Console.WriteLine("- Pacchetti Npm già installati\n");

				return;
			}

			ProcessStartInfo npm = new ProcessStartInfo {
				FileName = "cmd.exe",
				Arguments = "/C cd " + DEBUG + " && npm i"
			};

			Process p = Process.Start(npm);
			// Blocks until npm i ends, so later steps run with the packages in place.
			p.WaitForExit();
			p.Close();

			Console.WriteLine("- Pacchetti Npm installati\n");
		}

		private static void AvviaApp() {
			ProcessStartInfo app = new ProcessStartInfo {
				FileName = "cmd.exe",
				Arguments = "/K cd " + DEBUG + " && ionic serve"
			};

			// /K keeps the window open; this process is not awaited.
			Process.Start(app);
		}

		private static void AvviaServer() {
			string arg = "/K cd " + DEBUG + ".server && ";
			if (!Directory.Exists(DEBUG + ".server/node_modules")) {
				// With no server packages the command becomes "/K cd ./.server && npm i && nodemon
				// index.ts".
				arg += "npm i &&";
			}

			ProcessStartInfo server = new ProcessStartInfo {
				FileName = "cmd.exe",
				Arguments = arg + " nodemon index.ts"
			};

			Process.Start(server);
		}

		private static void ApriCode() {
			ProcessStartInfo code = new ProcessStartInfo {
				FileName = "cmd.exe",
				Arguments = "/C cd " + DEBUG + " && code . & exit",
				UseShellExecute = true
			};

			Process.Start(code);
		}

		private static void ScriviEnvServer(Dictionary<string,string> env) {
			string _env = "";
			foreach (string key in env.Keys) {
				_env += "\t" + key + ": '" + env[key] + "',\n";
			}
			_env = _env.Substring(0, _env.Length - ",\n".Length);

			using ( StreamWriter outputFile = new StreamWriter(DEBUG + "./src/app/environment.ts", false)) {
				outputFile.Write("const environment = {\n" + _env + "\n};\n\nexport default environment;");
			}

			Console.WriteLine("- File environment Server scritto\n");
		}

		private static Dictionary<string, string> LeggiEnv() {
			Dictionary<string,string> _env = new Dictionary<string,string>();
			using ( StreamReader sr = new StreamReader(DEBUG + "./.env")) {
				char[] delimiter = { '=' };
				string line;
				while ((line = sr.ReadLine()) != null) {
					// Splitting into at most 2 parts keeps later '=' in the value: "A=b=c" gives
					// key A and value "b=c".
					string[] temp = line.Split(delimiter, 2);
					if (temp.Length < 2) {
						continue;
					}
					// A repeated key makes Add throw.
					_env.Add(temp[0].Trim(), temp[1].Trim());
				}
			}

			return _env;
		}
	}
}
