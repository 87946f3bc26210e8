using Common;

namespace NetFSTools
{
	/// <summary>
	/// FSScanner.__AddStructure sends structures of this type to the file signature sector lists
	/// instead of StructuresByClass.
	/// </summary>
	public abstract class BaseFileSignatureValidator : FSStructureValidator
	{
		public abstract bool CheckFileNameExtension(string FileName);

		public override EStructureClass Class
		{
			get { return EStructureClass.FileSignature; }
		}

		public override EStructureComplexity Complexity
		{
			get { return EStructureComplexity.Simple; }
		}
	}
}
