/*
 * Hooks the application domain's assembly-resolve event. When the runtime cannot find an assembly
 * whose name starts with the checked prefix, the handler loads the DLL from one of a fixed list of
 * Global Assembly Cache folders under the Windows directory. SetupResolver must run before such an
 * assembly is first needed. The handler then tries each candidate folder in order and returns the
 * first file it finds.
 */
using System;
using System.IO;
using System.Reflection;

namespace BxServiceBroker
{
	public static class AssemblyRedirectForCrystalLoad
	{
		private static bool _resolverWasSetup;

		public static void SetupResolver()
		{
			// The flag keeps repeated calls from subscribing the handler twice.
			if ( !_resolverWasSetup )
			{
				_resolverWasSetup = true;
				AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
			}
		}

		static Assembly CurrentDomain_AssemblyResolve( object sender, ResolveEventArgs args )
		{
			try
			{
				if ( args.Name.StartsWith( "CrystalDecisions." ) )
				{
					// The display name looks like "Name, Version=..., Culture=...,
					// PublicKeyToken=..."; the part before the first comma is the simple name,
					// used for both the folder and the file name.
					string fileName = args.Name.Split( new[] { "," }, StringSplitOptions.RemoveEmptyEntries )[0];
					Assembly retVal;

					//Search directly in the GAC Folder
					retVal = GetIfExist( fileName, @"\assembly\GAC_MSIL\" + fileName + @"\13.0.2000.0__692fbea5521e1304\" );
					if ( retVal != null )
						return retVal;

					retVal = GetIfExist( fileName, @"\assembly\GAC_MSIL\" + fileName + @"\13.0.2000.0_en_692fbea5521e1304\" );
					if ( retVal != null )
						return retVal;

					retVal = GetIfExist( fileName, @"\assembly\GAC_MSIL\" + fileName + @"\13.0.3500.0__692fbea5521e1304\" );
					if ( retVal != null )
						return retVal;

					retVal = GetIfExist( fileName, @"\assembly\GAC_MSIL\" + fileName + @"\13.0.3500.0_en_692fbea5521e1304\" );
					if ( retVal != null )
						return retVal;


					retVal = GetIfExist( fileName, @"\Microsoft.NET\assembly\GAC_MSIL\" + fileName + @"\v4.0_13.0.4000.0__692fbea5521e1304\" );
					if ( retVal != null )
						return retVal;

					retVal = GetIfExist( fileName, @"\Microsoft.NET\assembly\GAC_MSIL\" + fileName + @"\v4.0_13.0.4000.0_en_692fbea5521e1304\" );
					if ( retVal != null )
						return retVal;

					retVal = GetIfExist( fileName, @"\Microsoft.NET\assembly\GAC_64\" + fileName + @"\v4.0_13.0.4000.0__692fbea5521e1304\" );
					if ( retVal != null )
						return retVal;
				}

				// Returning null, also after any exception, leaves the runtime to report its usual
				// load failure for the assembly.
				return null;
			}
			catch
			{
				return null;
			}
		}

		private static Assembly GetIfExist( string fileName, string subFolder )
		{
			// The path is the Windows folder, then the GAC subfolder, then the simple name plus
			// ".dll"; the subfolders try the neutral culture before the "en" one.
			string fullPath = Environment.GetFolderPath( Environment.SpecialFolder.Windows ) + subFolder + fileName + ".dll";

			if ( File.Exists( fullPath ) )
			{
				return Assembly.LoadFile( fullPath );
			}

			return null;
		}
	}

}
