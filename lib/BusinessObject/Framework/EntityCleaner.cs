using Neo.Core;

namespace cyviRix.Framework
{
	public static class EntityCleaner
	{
		/// <summary>With <paramref name="dropIncomplete"/>, deletes the object when a column its table requires is empty
		/// (a mapped repetition that found no data); a new object leaves its context.</summary>
		public static void Clean(this IEntityObject entity, bool dropIncomplete)
		{
			if (dropIncomplete && entity is EntityObject eo && !eo.IsComplete) eo.Delete();
		}
	}
}
