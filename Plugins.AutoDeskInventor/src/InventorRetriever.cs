/*
 * Registers a singleton retriever that reports the file open in Inventor to ManicTime's document
 * tracking. For processes named Inventor, matched case-insensitively, it asks the running
 * Inventor.Application COM object for its active document's full path. The path becomes the
 * document name and the file name without extension becomes the group name. Each result is cached
 * by window title, and when Inventor rejects the call as busy, the cached entry for that title is
 * returned, or null if there is none.
 */
using ManicTime;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using ManicTime.Client.Tracker.Win;
using ManicTime.Client.Tracker;
using Finkit.ManicTime.Common.Win32.COM;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Extensions.DependencyInjection;

namespace Plugins.AutoDeskInventor
{
	// configure services in plugin
	public class AutoDeskInventorPluginServiceConfigurator : IServiceConfigurator
	{
		public void ConfigureServices( IServiceCollection services )
		{
			services.AddSingleton<IDocumentRetreiver,InventorRetriever>();
		}
	}
	
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Sticky )]
	public class InventorRetriever : DocumentRetreiverBase
	{
		/// <summary>
		/// COM error code a server returns when it rejects a call because it is busy.
		/// </summary>
		private const uint RpcServerCallRetryLater = 0x8001010A;

		private readonly Dictionary<string, DocumentInfo> _cache = new Dictionary<string, DocumentInfo>();

		protected override bool CheckForProcess(ApplicationInfo application)
		{
			return string.Equals( application.ProcessName, "Inventor", StringComparison.OrdinalIgnoreCase );
		}

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			try
			{
				DocumentInfo info = GetInventorFileName();
				// A null result is stored too, so a later busy call under the same title also
				// returns null.
				_cache[application.WindowTitle] = info;
				return info;
			}
			catch (COMException e) when ((uint)e.ErrorCode == RpcServerCallRetryLater)
			{
				// Inventor is busy; the document last seen under this title is reported instead.
				return _cache.GetValueOrDefault(application.WindowTitle);
			}
		}

		private DocumentInfo GetInventorFileName()
		{
			dynamic rcw = null;
			try
			{
				rcw = MarshalEx.GetActiveObject("Inventor.Application");
				dynamic activeDocument = ReflectionDynamicWrapperExtension.AsDynamic(rcw).ActiveDocument;
				dynamic doc = ReflectionDynamicWrapperExtension.AsDynamic(activeDocument).FullFileName;
				// An empty or missing path yields no document.
				if (string.IsNullOrEmpty(doc))
					return null;

				DocumentInfo info = new DocumentInfo();
				info.DocumentGroupName = Path.GetFileNameWithoutExtension ( doc );
				info.DocumentName = doc;
				return info;
			}
			finally
			{
				// Runs even when a property read throws, so the COMException still reaches
				// GetDocumentInfo after the wrapper is released.
				if (rcw != null)
					Marshal.ReleaseComObject(rcw);
			}
		}
	}
}
