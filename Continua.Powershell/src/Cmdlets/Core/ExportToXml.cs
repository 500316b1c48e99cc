using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Reflection;
using Continua.DTO;
using Continua.Shared.Utils;
using File = Alphaleonis.Win32.Filesystem.File;

namespace Continua.Powershell.Cmdlets.Core
{
	[Cmdlet(VerbsData.Export, "ToXml")]
	public class ExportToXml : Cmdlet
	{
		#region Private Fields

		List<DataTransferObject> _objectsToSerialize;

		#endregion

		#region Properties

		[Parameter(ValueFromPipeline = true)]
		public DataTransferObject Object { get; set; }

		[Parameter(Position = 0)]
		public string FileName { get; set; }

		#endregion

		#region Methods

		private static Type[] GetKnownDataTransferObjects()
		{
			var dtoBaseType = typeof(DataTransferObject);

			// Every concrete DataTransferObject subclass in the base type's assembly is passed as
			// a known type, so the serializer can handle derived instances held in a base-typed
			// list.
			return Assembly
				.GetAssembly(dtoBaseType)
				.GetTypes()
				.Where(t => dtoBaseType.IsAssignableFrom(t) && !t.IsAbstract)
				.ToArray();
		}

		/// <summary>
		///		This method will be called once for the entire pipeline when the command begins
		///		execution.
		/// </summary>
		protected override void BeginProcessing()
		{
			_objectsToSerialize = new List<DataTransferObject>();
			base.BeginProcessing();
		}

		/// <summary>
		///		This method will be called for each input received from the pipeline for this command.
		/// </summary>
		protected override void ProcessRecord()
		{
			if (Object != null)
			{
				// Stores a clone rather than the bound parameter, since the same property is
				// rebound for each pipeline record.
				_objectsToSerialize.Add((DataTransferObject)Object.Clone());
			}
			base.ProcessRecord();
		}

		/// <summary>
		///		This method will be called once at the end of pipeline execution.
		/// </summary>
		protected override void EndProcessing()
		{
			if (!String.IsNullOrEmpty(FileName))
			{

				// FileMode.CreateNew throws if the file already exists, so an existing export is
				// never overwritten; the error surfaces only after all pipeline input has been
				// collected.
				using (FileStream fs = File.Open(FileName, FileMode.CreateNew, FileAccess.ReadWrite))
				{
					fs.SerializeAsXml(_objectsToSerialize, GetKnownDataTransferObjects());
				}
			}
			else
			{
				// With no file name, the XML goes to the pipeline as a single object.
				WriteObject(_objectsToSerialize.SerializeAsXml(GetKnownDataTransferObjects()));
			}
			base.EndProcessing();
		}

		#endregion
	}
}
