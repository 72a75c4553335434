/*
 * Plain data holders for container requests and replies, plus an extension that turns megabyte
 * counts into bytes. Each type keeps a private backing field per property, hidden from the
 * debugger so only the property shows. ItemsResponse wraps an array of items, and
 * ListContainersResponse fixes that item to ContainerInfo, whose Ports hold ContainerPort entries.
 * ContainerInfo and ContainerPort also expose values computed from their stored fields.
 */
using System;
using System.Diagnostics;
using Newtonsoft.Json;

namespace Docker.CSharp.Client
{
	public static class dockerhelpers
	{
		/// <summary>
		/// Widens to long first so the product is computed in 64 bits: 4096.Mb() gives 4294967296,
		/// which would not fit in an int.
		/// </summary>
		public static long Mb(this int megabytes)
		{
			return Mb((long)megabytes);
		}
		public static long Mb(this long megabytes)
		{
			// Multiplies by 1024 twice, so 5 becomes 5242880 bytes.
			return megabytes * 1024 * 1024;
		}
	}

	/// <summary>
	/// Generic envelope for a list reply; Items stays null until something sets it.
	/// </summary>
	public class ItemsResponse<T>
	{
		public ItemsResponse()
		{
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		T[] items;
		public T[] Items {
			get {
				return items;
			}
			set {
				items = value;
			}
		}
	}

	/// <summary>
	/// Result of a container operation: the container id plus any warnings or error text.
	/// </summary>
	public class ContainerResponse
	{
		public ContainerResponse()
		{
			// Starts as success, so code only has to clear the flag when something fails;
			// ContainerDetails has no such default and starts false.
			IsSuccess = true;
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string id;
		public string Id {
			get {
				return id;
			}
			set {
				id = value;
			}
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string[] warnings;
		public string[] Warnings {
			get {
				return warnings;
			}
			set {
				warnings = value;
			}
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string error;
		public string Error {
			get {
				return error;
			}
			set {
				error = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		bool isSuccess;
		public bool IsSuccess {
			get {
				return isSuccess;
			}
			set {
				isSuccess = value;
			}
		}
	}

	/// <summary>
	/// Fixes the item type so a list of containers has its own named type.
	/// </summary>
	public class ListContainersResponse : ItemsResponse<ContainerInfo>
	{
		public ListContainersResponse()
		{
		}
	}

	public class ContainerPort
	{
		public ContainerPort()
		{
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string ip;
		public string IP {
			get {
				return ip;
			}
			set {
				ip = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		int publicPort;
		public int PublicPort {
			get {
				return publicPort;
			}
			set {
				publicPort = value;
			}
		}
		/// <summary>
		/// Computed, not stored: a port counts as exposed only when a public port above zero is
		/// set, so the default of 0 reads as not exposed.
		/// </summary>
		public bool IsExposed {
			get {
				return PublicPort > 0;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		int privatePort;
		public int PrivatePort {
			get {
				return privatePort;
			}
			set {
				privatePort = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string type;
		public string Type {
			get {
				return type;
			}
			set {
				type = value;
			}
		}
	}

	public class ContainerInfo
	{
		public ContainerInfo()
		{
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string id;
		public string Id {
			get {
				return id;
			}
			set {
				id = value;
			}
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string image;
		public string Image {
			get {
				return image;
			}
			set {
				image = value;
			}
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string[] names;
		public string[] Names {
			get {
				return names;
			}
			set {
				names = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		ContainerPort[] ports;
		public ContainerPort[] Ports {
			get {
				return ports;
			}
			set {
				ports = value;
			}
		}
		/// <summary>
		/// Get-only, so Json.NET writes it out under this name but has nothing to set when reading;
		/// the value always follows Status.
		/// </summary>
		[JsonProperty("ContainerStatus")]
		public ContainerStatuses ContainerStatus {
			get {
				// Case-sensitive prefix test: a status such as "Up 2 hours" gives Up, while any
				// other text, including an empty string, gives Down. Status must be set before
				// this is read, since a null Status makes StartsWith throw.
				if (Status.StartsWith ("Up")) {
					return ContainerStatuses.Up;
				}
				return ContainerStatuses.Down;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string status;
		public string Status {
			get {
				return status;
			}
			set {
				status = value;
			}
		}
	}

	/// <summary>
	/// Details of one container; unlike ContainerResponse and ExecResponse, IsSuccess here starts
	/// false.
	/// </summary>
	public class ContainerDetails
	{
		public ContainerDetails()
		{
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string id;
		public string Id {
			get {
				return id;
			}
			set {
				id = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string ip;
		public string IP {
			get {
				return ip;
			}
			set {
				ip = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		bool running;
		public bool Running {
			get {
				return running;
			}
			set {
				running = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		bool isSuccess;
		public bool IsSuccess {
			get {
				return isSuccess;
			}
			set {
				isSuccess = value;
			}
		}
	}


	/// <summary>
	/// Settings for creating a container, from image and command to limits, links and volumes.
	/// </summary>
	public class CreateContainerRequest
	{
		public CreateContainerRequest()
		{
			// The fields are still null at this point, so Env, Volumes and Links always start as
			// empty arrays; Cmd, Entrypoint, Name and Image stay null until set.
			Env = Env ?? new string[0];
			Volumes = Volumes ?? new string[0];
			Links = Links ?? new string[0];
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		bool restartAlways;
		public bool RestartAlways {
			get {
				return restartAlways;
			}
			set {
				restartAlways = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string image;
		public string Image {
			get {
				return image;
			}
			set {
				image = value;
			}
		}
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string[] env;
		public string[] Env {
			get {
				return env;
			}
			set {
				env = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string[] links;
		public string[] Links {
			get {
				return links;
			}
			set {
				links = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string[] cmd;
		public string[] Cmd {
			get {
				return cmd;
			}
			set {
				cmd = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string entrypoint;
		public string Entrypoint {
			get {
				return entrypoint;
			}
			set {
				entrypoint = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string name;
		public string Name {
			get {
				return name;
			}
			set {
				name = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string[] volumes;
		public string[] Volumes {
			get {
				return volumes;
			}
			set {
				volumes = value;
			}
		}

		/// <summary>
		/// A count of bytes; the Mb extension above can build it, for example 512.Mb() gives
		/// 536870912.
		/// </summary>
		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		Int64 memoryLimitInBytes;
		public Int64 MemoryLimitInBytes {
			get {
				return memoryLimitInBytes;
			}
			set {
				memoryLimitInBytes = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		Int64 cpuShares;
		public Int64 CpuShares {
			get {
				return cpuShares;
			}
			set {
				cpuShares = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		bool publishAllPorts;
		public bool PublishAllPorts {
			get {
				return publishAllPorts;
			}
			set {
				publishAllPorts = value;
			}
		}
	}

	public class ExecResponse
	{
		public ExecResponse()
		{
			// Same success-by-default rule as ContainerResponse.
			IsSuccess = true;
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string response;
		public string Response {
			get {
				return response;
			}
			set {
				response = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string error;
		public string Error {
			get {
				return error;
			}
			set {
				error = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		string[] warnings;
		public string[] Warnings {
			get {
				return warnings;
			}
			set {
				warnings = value;
			}
		}

		[DebuggerBrowsable(DebuggerBrowsableState.Never)]
		bool isSuccess;
		public bool IsSuccess {
			get {
				return isSuccess;
			}
			set {
				isSuccess = value;
			}
		}
	}

	/// <summary>
	/// Only two states: ContainerInfo maps every status that does not start with "Up" to Down.
	/// </summary>
	public enum ContainerStatuses
	{
		Up = 0,
		Down = 1,
	}
}
