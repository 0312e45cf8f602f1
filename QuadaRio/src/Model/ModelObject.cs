/*
 * Abstract base for model objects: it holds an optional Cloud, reports each property change both
 * to a shared change-signal queue and to PropertyChanged subscribers, and records disposal in a
 * flag.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using QuadaRio.API;

namespace QuadaRio.Model
{
	public abstract class ModelObject : INotifyPropertyChanged, IDisposable
	{
		protected bool disposed;

		public Cloud Cloud { get; }

		protected ModelObject(Cloud cloud = null)
		{
			Cloud = cloud;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged([CallerMemberName] string property_name = null)
		{
			// The change is queued before subscribers are notified; property_name is the caller's
			// member name unless passed explicitly.
			Utils.ChangeSignalService.QueueChange(this, property_name);
			this.PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property_name));
		}

		public virtual void Dispose()
		{
			// Only sets the flag, which subclasses can read through the protected field.
			disposed = true;
		}
	}
}
