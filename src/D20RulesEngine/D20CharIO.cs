using System;
using System.Runtime.InteropServices;
namespace D20RulesEngine
{
    public unsafe class D20CharIO : IDisposable
    {
        public GrowingString* output;
		[return: MarshalAs(UnmanagedType.U1)]
        public virtual bool Output(char* str) { return Module1.AppendString(output, str); }
		[return: MarshalAs(UnmanagedType.U1)]
		public virtual bool Output([MarshalAs(UnmanagedType.U2)] char single_char)
		{ return Module1.AppendChar(output, single_char); }
		/// <summary>
		/// Write calls the virtual Output, so a subclass that overrides Output also receives Write
		/// text.
		/// </summary>
		[return: MarshalAs(UnmanagedType.U1)]
		public bool Write(char* text) { return Output(text); }
		[return: MarshalAs(UnmanagedType.U1)]
		public bool WriteChar([MarshalAs(UnmanagedType.U2)] char single_char) { return Output(single_char); }
		/// <summary>
		/// Writes the workspace's character as XML through Write and WriteChar, so a subclass's
		/// Output receives it, then the text collected in output to the file (none when filename is
		/// null): the D20Character root with the game system, the ability scores, each level's
		/// element tree (an element that fills a choice names its granter) with the level's user
		/// edits, the grab bag's rules and elements, the loot, the text strings and the campaign
		/// setting. False without a character or when a write fails.
		/// </summary>
		public virtual bool Save(D20Workspace ws, char* filename)
		{
			if (ws == null || ws.character == null)
				return false;
			if (output == null)
				output = Module1.InitGrowingString((GrowingString*)Module1.@new(20));
			*(int*)((byte*)output + 8) = 0;
			D20Character* character = ws.character;
			bool ok = Module1.WriteLine(this, 0, "<?xml version=\"1.0\" encoding=\"utf-8\"?>") && Module1.WriteTagOpen(this, RULE.D20CHARACTER) &&
				Module1.WriteAttribute(this, RULE.GAME_SYSTEM, ws.RulesSystem()) && Module1.WriteLine(this, 0, ">") && Module1.WriteLine(this, 1, "<" + RULE.ABILITYSCORES + ">");
			for (uint i = 0; i < ws.num_scores(); i++)
				ok = ok && Module1.WriteEmptyTag(this, 2, RULE.ABILITY, RULE.NAME, ws.score_name(i), RULE.SCORE, ws.score_base(i).ToString());
			ok = ok && Module1.WriteLine(this, 1, "</" + RULE.ABILITYSCORES + ">");
			for (CharLevel* level = character->mCharLevels; level != null; level = level->mNextLevel)
				ok = ok && Module1.WriteElement(ws, level->mLevelElement, level->mLevelNum, this, 1, 0) &&
					Module1.WriteRules(ws, Module1.rules_element(level->mChargenOrigClass), this, 1, RULE.USEREDIT, level->mLevelNum);
			ok = ok && Module1.WriteRules(ws, Module1.rules_element(character->mGrabbagElement), this, 1, RULE.RULES, 0);
			for (CharElement* child = character->mGrabbagElement->mFirstChild; child != null; child = child->mNextElem)
				ok = ok && Module1.WriteElement(ws, child, 0, this, 1, 0);
			for (CharLoot* loot = ws.IterateCharLoot(null); loot != null; loot = ws.IterateCharLoot(loot))
				ok = ok && Module1.WriteString(this, "  ") && Module1.WriteTagOpen(this, RULE.LOOT) && Module1.WriteAttribute(this, RULE.COUNT, ws.CharLootCount(loot).ToString()) &&
					Module1.WriteAttribute(this, RULE.EQUIP_COUNT, ws.CharLootEquip(loot).ToString()) && Module1.WriteLine(this, 0, ">") &&
					Module1.WriteLoot(ws, loot, 2, this, false) && Module1.WriteLine(this, 1, "</" + RULE.LOOT + ">");
			// The text strings are taken off the string table as Preserve takes them, and put back.
			Module1.PreserveCharStrings(ws);
			for (int i = 0; i < *(int*)((byte*)character + 24); i++)
			{
				CharString* text = (*(CharString***)((byte*)character + 16))[i];
				ok = ok && Module1.WriteEmptyTag(this, 1, RULE.STRING, RULE.NAME, Module1.StrToString(&text->mString), RULE.VALUE, new string(text->mStrBp));
			}
			Module1.RestoreCharStrings(ws);
			ok = ok && (ws.CampaignSetting == null || ws.CampaignSetting.ToXML(this, character, ws.table, 1)) && Module1.WriteLine(this, 0, "</" + RULE.D20CHARACTER + ">");
			if (!ok || filename == null)
				return ok;
			try
			{
				System.IO.File.WriteAllText(new string(filename), output->buf == null ? "" : new string(output->buf, 0, *(int*)((byte*)output + 8)), new System.Text.UTF8Encoding(false));
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
        /// <summary>
        /// DestroyGrowingString is only called for a non-null buffer; its result is ignored.
        /// </summary>
        private void ReleaseOutput() { GrowingString* current = this.output; void* result; if ((current != null)) { result = Module1.DestroyGrowingString(current, 1); } else { result = null; } }
        /// <summary>
        /// When disposing is false, nothing is released.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        { if (disposing) { ReleaseOutput(); } }
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
    }
}
