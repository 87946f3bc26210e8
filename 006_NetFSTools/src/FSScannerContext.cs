using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Common;

namespace NetFSTools
{
	/// <summary>
	/// Every per-validator dictionary and every FSStructure refers to a validator by its index in
	/// Validators, so that list must keep its order.
	/// </summary>
	public class FSScannerContext
	{
		ILinearSpace __Space;
		uint __SectorSize;

		List<FSStructureValidator> __Validators = new List<FSStructureValidator>();

		PooledStorage<PartitionInfo> __Partitions = new PooledStorage<PartitionInfo>(32);

		Dictionary<int, PooledStorage<uint>> __FileSignatureSectors = new Dictionary<int, PooledStorage<uint>>();
		Dictionary<int, PooledStorage<uint>> __FilePlacementSectors = new Dictionary<int, PooledStorage<uint>>();

		Dictionary<int, PooledStorage<uint>	> __DirectoryPlacementSectors = new Dictionary<int, PooledStorage<uint>>();
		Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> __DirectorySignatures = new Dictionary<int, PooledStorage<FSDirectorySignatureInfo>>();

		Dictionary<EStructureClass, PooledStorage<FSStructure>>	__StructuresByClass = new Dictionary<EStructureClass, PooledStorage<FSStructure>>();

		/// <summary>
		/// This is the saved form of a context. Space is not part of it and has to be supplied
		/// again on load. BinaryFormatter matches fields by name, so renaming a field breaks
		/// loading of existing streams.
		/// </summary>
		[Serializable]
		internal struct ScannerContextData
		{
			public Dictionary<EStructureClass, PooledStorage<FSStructure>> StructuresByClass;
			public Dictionary<int, PooledStorage<uint>> FileSignatureSectors;
			public Dictionary<int, PooledStorage<uint>> FilePlacementSectors;
			public Dictionary<int, PooledStorage<uint>> DirectoryPlacementSectors;
			public Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> DirectorySignatures;
			public List<FSStructureValidator> Validators;
			public uint SectorSize;
			public PooledStorage<PartitionInfo> Partitions;
		}

		/// <summary>
		/// Admits only the types a saved context is made of: this assembly's own, and mscorlib's
		/// primitive values and generic collections of admitted types. Any other type in the stream
		/// stops the load before an object of it is made.
		/// </summary>
		sealed class ContextBinder : SerializationBinder
		{
			public override Type BindToType(string assemblyName, string typeName)
			{
				// Type.GetType returns null for a name it cannot resolve, and Admitted rejects
				// null.
				Type t = Type.GetType(typeName + ", " + assemblyName);
				if (!Admitted(t))
					throw new SerializationException("A scanner context holds no " + typeName);
				return t;
			}

			static bool Admitted(Type t)
			{
				if (t == null)
					return false;
				// An array is judged by its element type. For example, uint[] is admitted.
				if (t.IsArray)
					return Admitted(t.GetElementType());
				// Dictionary<int, PooledStorage<uint>> passes this check. Dictionary is from
				// System.Collections.Generic, int is primitive, and PooledStorage comes from this
				// assembly.
				if (t.Assembly != typeof(FSScannerContext).Assembly &&
					!(t.Assembly == typeof(object).Assembly && (t.IsPrimitive || t.Namespace == "System.Collections.Generic")))
					return false;
				// Generic arguments are checked recursively, so an admitted collection cannot
				// carry a type that is not admitted.
				foreach (Type a in t.GetGenericArguments())
					if (!Admitted(a))
						return false;
				return true;
			}
		}

		public FSScannerContext(ILinearSpace Space, uint SectorSize)
		{
			__Space = Space;
			__SectorSize = SectorSize;
		}

		public FSScannerContext(System.IO.Stream LoadFrom, ILinearSpace Space)
		{
			__Space = Space;

			BinaryFormatter f = new BinaryFormatter();
			// The binder has to be set before Deserialize runs so that every type in the stream is
			// checked.
			f.Binder = new ContextBinder();

			ScannerContextData d = (ScannerContextData)f.Deserialize(LoadFrom);

			__SectorSize = d.SectorSize;

			__StructuresByClass = d.StructuresByClass;
			__FileSignatureSectors = d.FileSignatureSectors;
			__FilePlacementSectors = d.FilePlacementSectors;
			__DirectoryPlacementSectors = d.DirectoryPlacementSectors;
			__DirectorySignatures = d.DirectorySignatures;
			__Validators = d.Validators;
			__Partitions = d.Partitions;
		}

		public void Save(System.IO.Stream SaveTo)
		{
			BinaryFormatter f = new BinaryFormatter();

			ScannerContextData d;

			d.StructuresByClass = __StructuresByClass;
			d.SectorSize = __SectorSize;
			d.FileSignatureSectors = __FileSignatureSectors;
			d.FilePlacementSectors = __FilePlacementSectors;
			d.DirectorySignatures = __DirectorySignatures;
			d.DirectoryPlacementSectors = __DirectoryPlacementSectors;
			d.Validators = __Validators;
			d.Partitions = __Partitions;

			f.Serialize(SaveTo, d);
		}

		public ILinearSpace Space
		{
			get { return __Space; }
		}

		/// <summary>
		/// Only validators whose type matches ValidatorType exactly are included, not subclasses.
		/// The storage is read lazily, during enumeration.
		/// </summary>
		public IEnumerable<uint> EnumDirectoryPlacements(Type ValidatorType)
		{
			foreach (int ValidatorIndex in __DirectoryPlacementSectors.Keys)
			{
				if (__Validators[ValidatorIndex].GetType() != ValidatorType)
					continue;

				PooledStorage<uint> C = __DirectoryPlacementSectors[ValidatorIndex];

				for (int i = 0; i < C.Count; i++)
					yield return C[i];
			}
		}

		public IEnumerable<FSDirectorySignatureInfo> EnumDirectorySignatures(Type ValidatorType)
		{
			foreach (int ValidatorIndex in __DirectorySignatures.Keys)
			{
				if (__Validators[ValidatorIndex].GetType() != ValidatorType)
					continue;

				PooledStorage<FSDirectorySignatureInfo> C = __DirectorySignatures[ValidatorIndex];

				for (int i = 0; i < C.Count; i++)
					yield return C[i];
			}
		}

		public Dictionary<EStructureClass, PooledStorage<FSStructure>> StructuresByClass
		{
			get
			{
				return __StructuresByClass;
			}
		}

		public uint SectorSize
		{
			get
			{
				return __SectorSize;
			}
		}

		public IEnumerable<FSStructure> EnumStructures(EStructureClass StructureClass)
		{
			PooledStorage<FSStructure> S;

			// A class with no recorded structures yields an empty sequence.
			if (!__StructuresByClass.TryGetValue(StructureClass, out S))
				yield break;

			// I'll suppose that PSV are thread - safe for iterations so I don't create copy

			foreach (FSStructure E in S.EnumItems()) {
				yield return E;
			}
		}

		public IEnumerable<FSStructure> EnumStructures(EStructureClass Class, Type ValidatorType)
		{
			foreach (FSStructure E in EnumStructures(Class))
			{
				if (E.GetValidator(this).GetType() != ValidatorType)
					continue;

				yield return E;
			}
		}

		public void AddFileSignatureSector(int ValidatorIndex, uint Sector)
		{
			PooledStorage<uint> S = null;

			// Storage for a validator index is created on its first sector.
			if (!__FileSignatureSectors.TryGetValue(ValidatorIndex, out S))
			{
				S = new PooledStorage<uint>(2000);
				__FileSignatureSectors[ValidatorIndex] = S;
			}

			S.AddItem(Sector);
		}

		public PooledStorage<PartitionInfo> Partitions
		{
			get { return __Partitions; }
		}

		public List<FSStructureValidator> Validators
		{
			get
			{
				return __Validators;
			}
		}

		public Dictionary<int, PooledStorage<uint>> FileSignatureSectors
		{
			get
			{
				return __FileSignatureSectors;
			}
		}

		public Dictionary<int, PooledStorage<uint>> FilePlacementSectors
		{
			get
			{
				return __FilePlacementSectors;
			}
		}

		public Dictionary<int, PooledStorage<uint>> DirectoryPlacementSectors
		{
			get
			{
				return __DirectoryPlacementSectors;
			}
		}

		public Dictionary<int, PooledStorage<FSDirectorySignatureInfo>> DirectorySignatires
		{
			get
			{
				return __DirectorySignatures;
			}
		}

		public void AddFilePlacement(int ValidatorIndex, uint Sector)
		{
			PooledStorage<uint> S = null;

			if (!__FilePlacementSectors.TryGetValue(ValidatorIndex, out S))
			{
				S = new PooledStorage<uint>(2000);
				__FilePlacementSectors[ValidatorIndex] = S;
			}

			S.AddItem(Sector);
		}

		public void AddPartitionInfo(PartitionInfo PI)
		{
			__Partitions.AddItem(PI);
		}

		public void AddDirectoryPlacement(int ValidatorIndex, uint Sector)
		{
			PooledStorage<uint> S = null;

			if (!__DirectoryPlacementSectors.TryGetValue(ValidatorIndex, out S))
			{
				S = new PooledStorage<uint>(1000);
				__DirectoryPlacementSectors[ValidatorIndex] = S;
			}

			S.AddItem(Sector);
		}

		public void AddDirectorySignature(int ValidatorIndex, uint Sector, uint Tag)
		{
			PooledStorage<FSDirectorySignatureInfo> S = null;

			if (!__DirectorySignatures.TryGetValue(ValidatorIndex, out S))
			{
				S = new PooledStorage<FSDirectorySignatureInfo>(1000);
				__DirectorySignatures[ValidatorIndex] = S;
			}

			FSDirectorySignatureInfo Info;
			Info.Sector = Sector;
			Info.Tag = Tag;

			S.AddItem(Info);
		}

		public void AddStructureValidator(FSStructureValidator Validator)
		{
			__Validators.Add(Validator);
		}

		public void AddStructure(FSStructure Structure, ulong Granularity)
		{			
			PooledStorage<FSStructure> S;

			// Structures are grouped by the Class of the validator that found them.
			if (__StructuresByClass.TryGetValue(Structure.GetValidator(this).Class, out S))
			{
				S.AddItem(Structure);
				return;
			}

			__StructuresByClass[Structure.GetValidator(this).Class] = S = new PooledStorage<FSStructure>(10000);

			S.AddItem(Structure);
		}

		/// <summary>
		/// Re-reads recorded sectors and counts how many still pass their validator, checking at
		/// most 255 samples. File signatures are checked first, then PartitionFS structures. The
		/// result is scaled to 0..255.
		/// </summary>
		public byte Validate()
		{
			byte Quality = 0;

			uint Total = 0;
			uint Dummy = 0;

			// One sector buffer is reused for every read.
			Segment DummySegment = new Segment(__SectorSize);

			// I'll place first sector signatures first since they have more reliable structure analysing

			// We need analyse all file signatures

			foreach (int ValidatorIndex in FileSignatureSectors.Keys)
			{
				PooledStorage<uint> Sectors = FileSignatureSectors[ValidatorIndex];
				FSStructureValidator Validator = __Validators[ValidatorIndex];

				foreach (uint Sector in Sectors.EnumItems())
				{			
					try
					{
						__Space.ReadData((ulong)Sector * __SectorSize, __SectorSize, DummySegment);

						// I don't analyse sector contents since atempt to go further will
						// imply opening incorrect drive and overloading small driver such
						// as floppy drive
					
						if (Validator.Validate(DummySegment, this, ref Dummy) != EStructureValidationStatus.Invalid)
							if (Quality < 255)
								Quality++;
					}
					catch
					{

					}

					// A failed read or validation still counts toward Total and lowers the score.
					Total++;

					if (Total == 255)
						break;
				}

				// This stops the outer loop once the inner one reaches the limit.
				if (Total == 255)
					break;
			}

			// Since partition structures generate a lot of objects, I'll process them (but at this
			// stage impact on probability wll be not too high)

			if (Total < 255)
			{
				if (StructuresByClass.ContainsKey(EStructureClass.PartitionFS))
				{
					foreach (FSStructure Structure in StructuresByClass[EStructureClass.PartitionFS].EnumItems())
					{
						try
						{
							// I don't analyse sector contents since atempt to go further will
							// imply opening incorrect drive and overloading small driver such
							// as floppy drive

							__Space.ReadData((ulong)Structure.Sector * __SectorSize, __SectorSize, DummySegment);
							FSStructureValidator Validator = __Validators[Structure.ValidatorIndex];

							if (Validator.Validate(DummySegment, this, ref Dummy) != EStructureValidationStatus.Invalid)
								if (Quality < 255)
									Quality++;
						}
						catch
						{

						}

						Total++;

						if (Total == 255)
							break;
					}
				}
			}

			// Returns 0 when nothing was sampled, which avoids division by zero.
			if (Total == 0)
				return 0;

			// For example, 75 passes out of 100 checked gives 75 * 255 / 100 = 191.
			return (byte)((Quality * 255)/(long)Total);
		}
	}
}
