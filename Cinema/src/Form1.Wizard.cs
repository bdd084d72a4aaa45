/*
 * Partial Form1 holding the setup wizard's handlers. One path reads the live amplifiers from
 * TCPnet.DeviceList and rebuilds the drawing's speaker groups from their channels, wiring each
 * amplifier port to a speaker port with a green line. Another path writes the virtual amplifier
 * table back to the real amplifiers as presets, AES inputs and channel types. The hall parameter
 * grid feeds values into Interface.Project.Drawing parameters, then into per-group speaker counts
 * and a redraw of panelWHall. All paths share the drawing's parameter store. GImage and WizGbuf
 * form a one-shot drawing buffer that ShowHallPanel creates, fills and disposes in that order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using SydaLix;

namespace Cinema
{
	public partial class Form1
	{
		/// <summary>
		/// Rebuilds the drawing from the live amplifiers. It forces the amplifiers into 5.1 or 7.1
		/// mode, clears existing groups after the user confirms, and adds one group per amplifier
		/// channel wired to that amplifier's port. It then recounts speakers into the screen, side
		/// and rear wall parameters and redraws the hall.
		/// </summary>
		private void button43_Click(object sender, EventArgs e)
		{
			#region Load AMPs

			// Any mode other than D51 or D71 is switched to d51 and read again, so from here the
			// design parameter follows the amplifiers' actual mode.
			var audioSystem = AudioSystem.Read();

			if(audioSystem.Command.ToUpper() != "D51" && audioSystem.Command.ToUpper() != "D71")
			{
				AudioSystem.Set(AudioSystem.Parce(TCPnet.AmpModeEnumStr.d51.ToString()).Name);
				audioSystem = AudioSystem.Read();
			}

			// If the second read still reports neither mode, AudioSystemDesign keeps its previous
			// value.
			if(audioSystem.Command.ToUpper() == "D51")
				Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.AudioSystemDesign).Value = "5.1";
			if(audioSystem.Command.ToUpper() == "D71")
				Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.AudioSystemDesign).Value = "7.1";

			// AudioSystemDesign is already changed at this point, so answering No still leaves the
			// new design value in place with the old groups kept.
			if(Interface.Project.Drawing.Data.GroupList.Count > 0)
			{
				if(MessageBox.Show("The connection diagram already contains speaker group. Want to replace them all?", "Warning", MessageBoxButtons.YesNo) == DialogResult.No)
					return;
			}

			// Always removes index 0 until the list is empty, because Remove shrinks GroupList and
			// a foreach over it would fail.
			while(Interface.Project.Drawing.Data.GroupList.Count > 0)
			{
				Interface.Project.Drawing.Remove(Interface.Project.Drawing.Data.GroupList[0]);	//remove all groups
			}

			// Channel type names packed into three-character slots, so a match index divided by 3
			// gives the slot number: "LFE" is found at 9 and gives 3, "LSS" at 12 gives 4, "RRS"
			// at 21 gives 7.
			var gp = "L  R  C  LFELSSRSSLRSRRSAN1AN2";
			foreach(var amp in TCPnet.DeviceList.Values)               //copy amplifiers to the Drawing
			{
				foreach(var ch in amp.CL)
				{
					var sgt = ch.Type;
					var p = gp.IndexOf(ch.Type);
					var aesN = 0;
					// A match at index 0 ("L") and a missing type (-1) both leave aesN at 0, so
					// an unknown type is treated like L.
					if(p > 0) aesN = p / 3;

					// The group is added before the amplifier lookup below, so a channel whose
					// amplifier is missing still leaves its group in the drawing.
					var g = Interface.Project.Drawing.AddGroup(sgt, aesN);

					// The preset name is looked up by the channel's preset number and later
					// selects the speaker port on the new group.
					var PresetName = amp.PresetNames[ch.PresetN];

					var a = Interface.Project.Drawing.GetAmp(amp.Id);
					if(a == null)
					{
						Log.Add("Error: real amp data copy error :");
						Log.Add($" Dev.ID={amp.Id} not found in AmpList");
						continue;
					}

					// The amplifier port takes its channel's Id as index. It gets a node at its
					// absolute position, which is the entity location plus the port offset.
					var PAmp2 = a.Ports[ch.Id];
					PAmp2.Entity = a;
					var node = new Drawing.Node(PAmp2.Location);
					node.Port = PAmp2;
					node.Location = Geometry.PointSum(PAmp2.Entity.Location, PAmp2.Location);
					PAmp2.Node = node;
					// The channel's TypeN is stored on the port, and CopyVirtAMPtoReal later reads
					// it back as the AES input to write.
					PAmp2.AesN = ch.TypeN;

					// A preset the catalogue cannot place gives no speaker port, and the amplifier's
					// port then stays unwired.
					var P1 = g.GetFreeSpeakerPort(PresetName);
					if(P1 != null)
					{
						node = new Drawing.Node(P1.Location);
						node.Port = P1;
						node.Location = Geometry.PointSum(P1.Entity.Location, P1.Location);
						P1.Node = node;

						// The line and both nodes point at each other, so either end can be
						// reached from the line and the line from either node.
						var line = new Drawing.Line();
						line.Begin = PAmp2.Node;
						line.Begin.Line = line;
						line.End = P1.Node;
						line.End.Line = line;
						line.Color = System.Drawing.Color.Green;
						line.delete = false;
						Interface.Project.Drawing.Data.LineList.Add(line);
					}
					else
						PAmp2.Node = null;
				}
			}

			// All count parameters are zeroed first. The loop below overwrites only the eight
			// types it knows, so LC, RC, additional and bass-management counts stay 0 after an
			// import.
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.ScreenWallLeft).ValueInt = 0; // L
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.ScreenWallLeftCenter).ValueInt = 0; // LC
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.ScreenWallRight).ValueInt = 0; // R
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.ScreenWallRightCenter).ValueInt = 0; // RC
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.ScreenWallCenter).ValueInt = 0; // C
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.ScreenWallLFE).ValueInt = 0; // LFE

			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.LeftWallSurroundSpeakers).ValueInt = 0;
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.LeftWallAdditionalGroupSpeakers).ValueInt = 0; 
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.LeftWallBassManegementSpeakers).ValueInt = 0;

			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RightWallSurroundSpeakers).ValueInt = 0 ;
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RightWallAdditionalGroupSpeakers).ValueInt = 0 ;
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RightWallBassManegementSpeakers).ValueInt = 0 ;

			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RearWallLeftSurroundSpeakers).ValueInt = 0 ;
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RearWallLeftAdditionalGroupSpeakers).ValueInt = 0 ;
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RearWallLeftBassManagementSpeakers).ValueInt = 0 ;

			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RearWallRightSurroundSpeakers).ValueInt = 0 ;
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RearWallRightAdditionalGroupSpeakers).ValueInt = 0 ;
			Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RearWallRightBassManagementSpeakers).ValueInt = 0 ;

			// Sets each speaker's back-reference to its group while counting. For example, an L
			// group with 3 speakers sets ScreenWallLeft to 3.
			foreach(var group in Interface.Project.Drawing.Data.GroupList)
			{
				int m = 0;	//counting speakers
				foreach(var sp in group.Speakers)
				{
					sp.Group = group;
					m++;
				}
				
				// The AesN values match the slot numbers from the type table above: L 0, R 1, C 2,
				// LFE 3, LSS 4, RSS 5, LRS 6, RRS 7. Other group types keep the AesN they already
				// have.
				switch(group.SpeakerGroupType)
				{
					case SpeakerGroupTypes.L:
					Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.ScreenWallLeft).ValueInt = m;
					group.AesN = 0;
					break;
					case SpeakerGroupTypes.R:
					Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.ScreenWallRight).ValueInt = m;
					group.AesN = 1;
					break;
					case SpeakerGroupTypes.C:
					Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.ScreenWallCenter).ValueInt = m;
					group.AesN = 2;
					break;
					case SpeakerGroupTypes.LFE:
					Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.ScreenWallLFE).ValueInt = m;
					group.AesN = 3;
					break;

					case SpeakerGroupTypes.LSS:
					Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.LeftWallSurroundSpeakers).ValueInt = m;
					group.AesN = 4;
					break;
					case SpeakerGroupTypes.RSS:
					Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RightWallSurroundSpeakers).ValueInt = m;
					group.AesN = 5;
					break;
					case SpeakerGroupTypes.LRS:
					Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RearWallLeftSurroundSpeakers).ValueInt = m;
					group.AesN = 6;
					break;
					case SpeakerGroupTypes.RRS:
					Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.RearWallRightSurroundSpeakers).ValueInt = m;
					group.AesN = 7;
					break;
				}
			}

			// The parameter grid is refreshed through Delayed.Run with 200 instead of by a direct
			// call.
			Delayed.Run(WShowHallParams, 200);

			// Groups are relocated before the panel is drawn, so the drawing shows the new
			// positions.
			Interface.Project.Drawing.GroupRelocate();		// move groups
			ShowHallPanel();   
			WHallSchemaUpdate();
			WOnLineUpdate();

			// The handler is called with null sender and arguments, so it has to work without
			// either.
			dataGridWHallParams_CurrentCellDirtyStateChanged(null, null);

			MessageBox.Show("Amplifiers added to the wiring diagram.");
			#endregion Load AMPs
		}

		/// <summary>
		/// Adds a virtual amplifier of the model selected in the list, with the next free address
		/// after the drawing's highest amplifier ID.
		/// </summary>
		private void button8_Click(object sender, EventArgs e)
		{
			if(Interface.Project.Drawing == null)
				return;

			var model = (string)listBoxWampList.SelectedItem;

			int address = Interface.Project.Drawing.GetMaxID(Drawing.ObjectTypes.Amplifier) + 1;

			// Addresses above 31 are refused. For example, a highest ID of 31 gives 32 and nothing
			// is added.
			if(address > 31)
			{
				MessageBox.Show("Еhe number of amplifiers cannot exceed 32.", "Error!");
				return;
			}

			// Each new amplifier gets two ports.
			int portN = 2;

			Interface.Project.AddAmp(address, model, portN);
		}

		private void buttonCopyVirtAMP_Click(object sender, EventArgs e)
		{
			CopyVirtAMPtoReal();
		}

		/// <summary>
		/// Pushes the virtual amplifier table to the real amplifiers. It first sets cinema mode and
		/// the 5.1 or 7.1 audio mode, then for each row writes the preset name, plus the AES input
		/// and type when the drawing port has one.
		/// </summary>
		private void CopyVirtAMPtoReal()
		{
			if(MessageBox.Show("The presets will now be written to the amplifiers", "Warning", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
				return;

			// A count mismatch only warns, and rows beyond the real list are dropped later by the
			// bounds check.
			if(TCPnet.DeviceList.Count != VirtAmpList.Count)
				if(MessageBox.Show("The number of amplifiers does not match the virtual amplifiers", "Warning", MessageBoxButtons.OKCancel) == DialogResult.Cancel)
				return;

			int ampaddr, ch;
			string PresetName;

			int AmpAddressColumn = 0;
			int ChannelColumn = 2;
			int PresetNameColumn = 5;
			// Every row is checked before anything is sent, so one empty address, channel or
			// preset cell stops the whole copy with nothing written.
			foreach(DataGridViewRow r in dataGridWampVirtual.Rows)
			{
				if(	r.Cells[AmpAddressColumn].Value == null ||
				    r.Cells[ChannelColumn].Value == null ||
				    r.Cells[PresetNameColumn].Value == null)		// if null cell, do not copy
				{
					MessageBox.Show("Data error in virtual amplifiers table.", "Error");
					return;
				}
			}

			TCPnet.MakroCinemaMode(true);

			// A design value other than "5.1" or "7.1" sends no audio mode command, and the rows
			// are still written.
			switch(Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.AudioSystemDesign).Value)
			{
				case "5.1":
				TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.d51);
				break;
				case "7.1":
				TCPnet.MakroAudioMode(TCPnet.AmpModeEnumStr.d71);
				break;
			}

			foreach(DataGridViewRow r in dataGridWampVirtual.Rows)
			{
				// A cell that doesn't parse gives 0, which becomes -1 after the decrement, and the
				// bounds checks skip that row, as they skip a channel beyond the amplifier's.
				int.TryParse(r.Cells[AmpAddressColumn].Value.ToString(), out ampaddr);
				// Table addresses and channels are 1-based. For example, address "3" and channel
				// "2" select DeviceList[2] and channel index 1.
				ampaddr--;

				int.TryParse(r.Cells[ChannelColumn].Value.ToString(), out ch);
				ch--;     

				PresetName = (string)r.Cells[PresetNameColumn].Value;

				if(0 <= ampaddr && ampaddr < TCPnet.DeviceList.Count && 0 <= ch && ch < TCPnet.DeviceList[ampaddr].CL.Count)
				{
					TCPnet.WriteChPresetName(TCPnet.DeviceList[ampaddr], ch, PresetName);  // preset name

					// The same zero-based index is used for Drawing.Data.AmpList as for
					// TCPnet.DeviceList. An AesN of -1 leaves the channel's input and type
					// untouched.
					int AesIn = Interface.Project.Drawing.Data.AmpList[ampaddr].Ports[ch].AesN;

					if(AesIn != -1)
					{
						// In 5.1 the rear inputs fold onto the side ones: 6 (LRS) becomes 4 (LSS)
						// and 7 (RRS) becomes 5 (RSS).
						if(Interface.Project.Drawing.GetParameter(Cinema.Drawing.ParameterNames.AudioSystemDesign).Value == "5.1")
						{
							if(AesIn == 6)
								AesIn = 4;
							if(AesIn == 7)
								AesIn = 5;
						}

						TCPnet.DeviceList[ampaddr].CL[ch].Input  =  AesIn;       //type of the speakers and inputs need to sync!
						TCPnet.DeviceList[ampaddr].CL[ch].TypeN  =  AesIn;
						TCPnet.WriteChTypeName(TCPnet.DeviceList[ampaddr].CL[ch]);              // and names
					}
				}
			}
			// Refreshes the online view after all writes.
			WOnLineUpdate();
		}

		/// <summary>
		/// Highlights the rack button, opens the tab whose name equals WizardTabs.tabWRack, and
		/// redraws the rack in the drawing.
		/// </summary>
		private void buttonWRack_Click(object sender, EventArgs e)
		{
			WizardButtonActivate(buttonWRack);

			tabControlWizard.SelectTab(WizardTabs.tabWRack.ToString());

			Interface.Project.Drawing.WizardRackDraw();
		}

		private void button26_Click(object sender, EventArgs e)
		{
			Interface.Project.Drawing.EventsOn();
		}

		private void button27_Click(object sender, EventArgs e)
		{
			Interface.Project.Drawing.Find();
		}

		#region veiw
		
		/// <summary>
		/// Copies this grid's horizontal offset to the virtual grid so both tables scroll side by
		/// side.
		/// </summary>
		private void dataGridWampReal_Scroll(object sender, ScrollEventArgs e)
		{
			// viewtable sync
			dataGridWampVirtual.HorizontalScrollingOffset = dataGridWampReal.HorizontalScrollingOffset;

			var i = dataGridWampReal.FirstDisplayedScrollingRowIndex;
		}

		/// <summary>
		/// Mirror of the real grid's handler: copies this grid's horizontal offset to the real
		/// grid.
		/// </summary>
		private void dataGridWampVirtual_Scroll(object sender, ScrollEventArgs e)
		{
			//wiewtable sync
			dataGridWampReal.HorizontalScrollingOffset = dataGridWampVirtual.HorizontalScrollingOffset ;

			var i = dataGridWampVirtual.FirstDisplayedScrollingRowIndex;
		}

		private void tabPage4_Click(object sender, EventArgs e)
		{
		}
		#endregion veiw

		private void tabPage2_Click(object sender, EventArgs e)
		{
		}

		#region WHall


		/// <summary>
		/// Column 0 holds the expand or collapse mark of a group header row, and column 5 holds the
		/// row's ParameterNames value. Column 2 is the editable value.
		/// </summary>
		private void dataGridWHallParams_CellClick(object sender, DataGridViewCellEventArgs e)
		{
			Log.Add("dataGridWHallParams_CellClick");

			if(e.RowIndex < 0)
				return;

			if(e.ColumnIndex == 0)
			{
				var Cell = dataGridWHallParams[0, e.RowIndex];

				if(Cell.Value == null || (string)Cell.Value == "")
					return;

				var PlusMinus = (string)dataGridWHallParams[0, e.RowIndex].Value;

				// Only an exact "+" shows the group. Any other non-empty mark hides it.
				bool Show = (PlusMinus == "+");

				var ParamGroupName = (Cinema.Drawing.ParameterNames)dataGridWHallParams[5, e.RowIndex].Value;

				// Every parameter whose GroupName matches gets the new Show flag before the grid
				// is rebuilt.
				foreach(var group in Interface.Project.Drawing.Data.Parameters)
				{
					if(group.GroupName == ParamGroupName)
					{
						group.Show = Show;
					}
				}
				
				WShowHallParams();
			}

			if(e.ColumnIndex == 2)	//value column
			{
				var valueOb = dataGridWHallParams[5, e.RowIndex].Value;

				var type = Interface.Project.Drawing.GetParameterType((Cinema.Drawing.ParameterNames)valueOb);

				// A click on a value cell is applied at once. Check boxes also rebuild the grid
				// through Delayed.Run, since they can change which rows are shown.
				ParameterChanged(e);

				if(type == Drawing.ParameterTypes.CheckBox)
				{
					Delayed.Run(WShowHallParams, 200);
				}
			}
		}

		private void dataGridWHallParams_ColumnWidthChanged(object sender, DataGridViewColumnEventArgs e)
		{
			dataGridWHallParams_ColumnResize();
		}

		private void dataGridWHallParams_ColumnResize()
		{
			// Column 2 takes the width left after columns 0 and 1, minus 18 pixels.
			dataGridWHallParams.Columns[2].Width = dataGridWHallParams.Width - dataGridWHallParams.Columns[0].Width - dataGridWHallParams.Columns[1].Width - 18;
		}

		private void dataGridWHallParams_CellEndEdit(object sender, DataGridViewCellEventArgs e)
		{
			ParameterChanged(e);
		}

		/// <summary>
		/// Writes one edited value into its parameter and brings the drawing up to date. Only
		/// column 2 of value rows counts, and rows with a column 0 mark are headers. A null cell is
		/// stored as "0". The value is stored as a string, then the groups tied to that parameter
		/// are updated, all speaker counts are recomputed and the hall is redrawn.
		/// </summary>
		private void ParameterChanged(DataGridViewCellEventArgs e)
		{
			if(e.ColumnIndex != 2)
				return;

			if(dataGridWHallParams[0, e.RowIndex].Value != null)		////if not value cell
				return;

			var valueOb = dataGridWHallParams[5, e.RowIndex].Value;

			var valueOb2 = dataGridWHallParams[2, e.RowIndex].Value;
			if(valueOb2	== null)
				valueOb2 = 0;

			var enumCode = (Cinema.Drawing.ParameterNames)valueOb;

			Interface.Project.Drawing.GetParameter(enumCode).Value = valueOb2.ToString();

			Interface.Project.Drawing.GroupsUpdate(enumCode);

			SpeakersUpdate(panelWHall.Size);

			ShowHallPanel();
		}

		/// <summary>
		/// CreateGbuf must run before DrawHallPanel and ShowGbuf after it, because ShowGbuf
		/// disposes GImage and sets it to null.
		/// </summary>
		private void ShowHallPanel()
		{
			CreateGbuf(panelWHall.BackColor);
			DrawHallPanel();
			ShowGbuf(panelWHall.CreateGraphics());
		}

		private void CreateGbuf(Color color)
		{
			// The buffer is a fixed 500 by 500 pixels whatever the panel size, and it is cleared
			// to the panel's back colour.
			GImage = new Bitmap(500, 500);
			WizGbuf = Graphics.FromImage(GImage);
			WizGbuf.Clear(color);
		}

		private void ShowGbuf(Graphics graphics)
		{
			// Draws the buffer at the panel's top-left corner without scaling, then frees it, so
			// every draw needs a fresh CreateGbuf.
			graphics.DrawImageUnscaled(GImage, Point.Empty);
			GImage.Dispose();
			GImage = null;
		}

		/// <summary>
		/// Builds the speaker count of each of the 18 groups from the parameters. Screen-speaker
		/// quantity, the bass option and symmetry can override the stored per-wall values. The
		/// overrides change only the local copies, and the parameters themselves keep what the user
		/// entered.
		/// </summary>
		public void SpeakersUpdate(Size sizeP)
		{
			string SystemName = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.AudioSystemDesign).Value;
			int ss = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.ScreenGroupsQuantity).ValueInt;
			var S = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.SymmetricRoom).ValueBool;
			var B = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.BassManegementSpeakersProvided).ValueBool;

			var SW7 = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.SurroundSpeakersEachSideWall).ValueInt;
			var AW7 = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.AdditionalGroupSpeakersEachSideWall).ValueInt;
			var BW7 = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.BassManegementSpeakersEachSideWall).ValueInt;	

			var RWS  = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RearWallSurroundSpeakersPerGroup).ValueInt;
			var RWA  = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RearWallAdditionalSpeakersPerGroup).ValueInt;
			var RWB  = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RearWallBassManagementSpeakersPerGroup).ValueInt;
			
			int L   = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.ScreenWallLeft).ValueInt;
			int LC5 = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.ScreenWallLeftCenter).ValueInt;
			int C   = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.ScreenWallCenter).ValueInt;
			int RC5 = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.ScreenWallRightCenter).ValueInt;			
			int R   = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.ScreenWallRight).ValueInt;
			int LFE = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.ScreenWallLFE).ValueInt;

			int LSS  = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.LeftWallSurroundSpeakers).ValueInt;
			int LSSA7 = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.LeftWallAdditionalGroupSpeakers).ValueInt;
			int LSSB7 = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.LeftWallBassManegementSpeakers).ValueInt;
																   
			int LRS  = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RearWallLeftSurroundSpeakers).ValueInt;
			int LRSA = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RearWallLeftAdditionalGroupSpeakers).ValueInt;
			int LRSB = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RearWallLeftBassManagementSpeakers).ValueInt;
			
			int RSS  = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RightWallSurroundSpeakers).ValueInt;
			int RSSA7 = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RightWallAdditionalGroupSpeakers).ValueInt;
		    int RSSB7 = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RightWallBassManegementSpeakers).ValueInt;
			
			int RRS  = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RearWallRightSurroundSpeakers).ValueInt;
		    int RRSA = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RearWallRightAdditionalGroupSpeakers).ValueInt;
			int RRSB = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.RearWallRightBassManagementSpeakers).ValueInt;

			// With ss of 3, the left-center and right-center groups get 0 speakers even if their
			// parameters hold other values.
			if(ss == 3)		//only 3 screen speakers, no left and right center
			{
				LC5 = RC5 = 0; 
			}

			// Bass zeroing runs before the symmetric copy, so with B false and S true a BW7 of 4
			// still gives 0 to both side bass groups.
			if(B == false)			//no bass
			{
				RSSB7 = LSSB7 = BW7 = RRSB = LRSB = RWB = 0;
			}

			// A symmetric room ignores the per-side values and gives left and right the shared
			// each-side and per-group counts.
			if(S == true)				//symmetric
			{
				LSS = RSS = SW7;
				LSSA7 = RSSA7 = AW7;
				LSSB7 = RSSB7 = BW7;

				LRS = RRS = RWS;
				LRSA = RRSA = RWA;
				LRSB = RRSB = RWB;
			}

			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.L,   L);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LC,  LC5);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.C,   C);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RC,  RC5);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.R,   R);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LFE, LFE);

			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LSS,  LSS);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LSSA, LSSA7);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LSSB, LSSB7);

			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RSS,  RSS);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RSSA, RSSA7);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RSSB, RSSB7);

			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LRS,  LRS);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LRSA, LRSA);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LRSB, LRSB);

			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RRS,  RRS);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RRSA, RRSA);
			Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RRSB, RRSB);
		}

		/// <summary>
		/// Applies a single changed parameter. Each count parameter is passed straight to its own
		/// group, without the ss, bass or symmetry overrides of SpeakersUpdate. Parameters not
		/// listed only trigger the redraw at the end.
		/// </summary>
		private void ParameterChangeHandler(Drawing.ParameterNames parameterName)
		{
			int n;
			switch(parameterName)
			{
				case Drawing.ParameterNames.ScreenWallLeft:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.L, n);
				break;

				case Drawing.ParameterNames.ScreenWallLeftCenter:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LC, n);
				break;

				case Drawing.ParameterNames.ScreenWallCenter:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.C, n);
				break;

				case Drawing.ParameterNames.ScreenWallRightCenter:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RC, n);
				break;

				case Drawing.ParameterNames.ScreenWallRight:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.R, n);
				break;

				case Drawing.ParameterNames.ScreenWallLFE:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LFE, n);
				break;

				case Drawing.ParameterNames.LeftWallSurroundSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LSS, n);
				break;

				case Drawing.ParameterNames.LeftWallAdditionalGroupSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LSSA, n);
				break;

				case Drawing.ParameterNames.LeftWallBassManegementSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LSSB, n);
				break;

				case Drawing.ParameterNames.RearWallLeftSurroundSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LRS, n);
				break;

				case Drawing.ParameterNames.RearWallLeftAdditionalGroupSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LRSA, n);
				break;

				case Drawing.ParameterNames.RearWallLeftBassManagementSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.LRSB, n);
				break;

				case Drawing.ParameterNames.RightWallSurroundSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RSS, n);
				break;

				case Drawing.ParameterNames.RightWallAdditionalGroupSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RSSA, n);
				break;

				case Drawing.ParameterNames.RightWallBassManegementSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RSSB, n);
				break;

				case Drawing.ParameterNames.RearWallRightSurroundSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RRS, n);
				break;

				case Drawing.ParameterNames.RearWallRightAdditionalGroupSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RRSA, n);
				break;

				case Drawing.ParameterNames.RearWallRightBassManagementSpeakers:
				n = Interface.Project.Drawing.GetParameter(parameterName).ValueInt;
				Interface.Project.Drawing.SetGroupSpeakerCount(SpeakerGroupTypes.RRSB, n);
				break;

				case Drawing.ParameterNames.BassManegementSpeakersProvided:
				case Drawing.ParameterNames.SymmetricRoom:
				// Both flags are read again whichever one changed, since the two show parameters
				// depend on both.
				bool symmetrical = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.SymmetricRoom).ValueBool;

				bool BSprov = Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.BassManegementSpeakersProvided).ValueBool;

				//show for symmetrical only
				Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.ShowSymmetricBass).Value = (symmetrical & BSprov).ToString();

					//show for none symmetrical only
				Interface.Project.Drawing.GetParameter(Drawing.ParameterNames.ShowNoneSymmetricBass).Value = ((!symmetrical) & BSprov).ToString();
				// The results are stored as bool.ToString text. For example, symmetric with bass
				// provided gives ShowSymmetricBass "True" and ShowNoneSymmetricBass "False".
				break;
			}

			WHallSchemaUpdate();
		}

		private void WHallSchemaUpdate()
		{
			// Control.Refresh invalidates the panel and repaints it at once, before returning.
			panelWHall.Refresh();
		}
		#endregion WHall
	}
}
