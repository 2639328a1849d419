/*
 * Runs the mission on its own thread, which calls step once per cycle period until the state is
 * TerminatingMission, then shuts the float down and releases any caller blocked in
 * WaitForMissionEnd. Each step re-reads SV.CurrentState and acts on it. The transitions write
 * SV.CurrentState, SV.PVSetPoint and SV.RunPVPID, which the CTD pressure handling and
 * BuoyancyEngine read from other threads. Progress inside a state lives in the private fields
 * below, so each start method resets the fields its state reads. Start runs last in SoftwareInit,
 * after the logger, instruments and Mission tables exist, because the first steps use all of them.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using HWModules;

namespace SWModules
{
    /// <summary>
    /// Runs the dive. One step every missionConfig.smCyclePeriod: FirstSurfacing waits for $GO,
    /// Descending runs the velocity PID down to the park pressure, AtPark holds and samples, Ascending
    /// works through the ascend table, SURFACING sets the bellows for the surface, and AtSurface does
    /// the surface tasks and starts the next profile, until the mission ends in TerminatingMission.
    /// </summary>
    public static class StateMachine
    {
        /// <summary>
        /// The text in the State column of every .eng row; EngrLogger.init is handed this builder.
        /// </summary>
        public static readonly StringBuilder StateSB = new StringBuilder(SV.CurrentState.ToString(), 32);

        /// <summary>
        /// Passed to each getGPSPosition call; getGPSFix keeps calling while the result is 0 or -1.
        /// </summary>
        private const int gpsMaxTries = 5;

        /// <summary>
        /// Scratch text for log lines built here; every use clears it first, so nothing from an
        /// earlier message is left behind.
        /// </summary>
        private static readonly StringBuilder sbTemp = new StringBuilder(256);
        /// <summary>
        /// Set once, after terminate; as a manual-reset event it stays signalled, so a
        /// WaitForMissionEnd called later returns at once.
        /// </summary>
        private static readonly ManualResetEvent missionEnded = new ManualResetEvent(false);
        private static Thread stateMachineThread;
        private static BuoyancyEngine buoyancyEngine;

        /// <summary>
        /// Index into Mission.ascendTable of the row being approached or held; it is meaningful
        /// only in Ascending.
        /// </summary>
        private static int ascendRow;
        /// <summary>
        /// False while rising toward the current row's pressure, true while holding there.
        /// </summary>
        private static bool holding;
        private static bool surfaceBellowsSet;
        private static bool surfaceTasksDone;
        /// <summary>
        /// Shared by the park hold and the ascend-row holds; it is set on arrival at each.
        /// </summary>
        private static DateTime holdStartTime;
        /// <summary>
        /// The park sampling period is measured from here.
        /// </summary>
        private static DateTime lastSampleTime;

        public static void Start()
        {
            // A second call returns, so there is only ever one state machine thread.
            if (stateMachineThread != null)
                return;
            buoyancyEngine = BuoyancyEngine.Instance;
            showState();
            stateMachineThread = new Thread(run);
            stateMachineThread.Name = "State machine";
            stateMachineThread.Start();
        }

        /// <summary>
        /// Blocks until the mission has terminated.
        /// </summary>
        public static void WaitForMissionEnd()
        {
            missionEnded.WaitOne();
        }

        private static void run()
        {
            // Ends only by the break below; terminate and the event then run on this thread.
            while (true)
            {
                try
                {
                    // An exception is logged and the loop goes on, so the same state's step is
                    // tried again next cycle rather than the thread dying.
                    step();
                }
                catch (Exception e)
                {
                    EngrLogger.writeToColumns("ERROR in state machine: " + e.Message);
                }
                // Checked straight after the step, so termination does not wait a further cycle
                // period.
                if (SV.CurrentState == CPFStates.TerminatingMission)
                    break;
                Thread.Sleep(missionConfig.smCyclePeriodMilliseconds);
            }
            // Files are closed before the event is set, so a waiter sees the mission fully shut
            // down.
            terminate();
            missionEnded.Set();
        }

        private static void step()
        {
            showState();
            checkMissionTimeout();

            switch (SV.CurrentState)
            {
                case CPFStates.FirstSurfacing:
                    // A $GO typed during boot waits for the first CTD pressure, which seeds the filter.
                    if (SV.SurfaceOpsGo && !double.IsNaN(SV.Pressure))
                    {
                        // The command is consumed here; clearing it keeps the same GO from being
                        // read again.
                        SV.SurfaceOpsGo = false;
                        // The mission timeout counts from GO, not from boot.
                        SV.MissionStartTime = DateTime.Now;
                        SV.MissionTimedOut = false;
                        EngrLogger.writeToColumns("GO received, mission started " + SV.MissionStartTime.ToString());
                        startDescent();
                    }
                    break;

                case CPFStates.Descending:
                    keepBellowsInsideLimits();
                    // Pressure grows with depth, so reaching or passing the first descend row's
                    // pressure counts as arrival at park.
                    if (SV.Pressure >= Mission.descendTable[0].pressure)
                    {
                        sbTemp.Clear();
                        sbTemp.Append("Reached park pressure ");
                        sbTemp.Append(SV.Pressure.ToString("f2"));
                        EngrLogger.writeToColumns(sbTemp);
                        // A zero velocity set point keeps the PID running to hold depth; RunPVPID
                        // stays true.
                        SV.PVSetPoint = 0;
                        holdStartTime = DateTime.Now;
                        SV.CurrentState = CPFStates.AtPark;
                        showState();
                        startSampleCycle(Mission.descendTable[0].sampleList);
                    }
                    break;

                case CPFStates.AtPark:
                    keepBellowsInsideLimits();
                    pollPHandNO3();
                    // The park-time test comes first, so when both are due the ascent wins over
                    // one more sample cycle; with parkTime 10 h and parkSamplePeriod 1 h, sample
                    // cycles start at arrival and then about hourly until the tenth hour ends the
                    // park.
                    if (DateTime.Now - holdStartTime >= Mission.descendTable[0].parkTime)
                        startAscent();
                    else if (DateTime.Now - lastSampleTime >= Mission.parkSamplePeriod)
                        startSampleCycle(Mission.descendTable[0].sampleList);
                    break;

                case CPFStates.Ascending:
                    keepBellowsInsideLimits();
                    pollPHandNO3();
                    if (!holding)
                    {
                        // Pressure falls as the float rises, so <= means the row's depth was
                        // reached or passed: with a row at 500 dbar, a reading of 498.3 starts the
                        // hold.
                        if (SV.Pressure <= Mission.ascendTable[ascendRow].pressure)
                        {
                            // At the row's pressure: hold there for its park time, sampling once.
                            holding = true;
                            holdStartTime = DateTime.Now;
                            SV.PVSetPoint = 0;
                            startSampleCycle(Mission.ascendTable[ascendRow].sampleList);
                        }
                    }
                    else if (DateTime.Now - holdStartTime >= Mission.ascendTable[ascendRow].parkTime)
                    {
                        holding = false;
                        // With a 3-row table, finishing row 2 makes ascendRow 3, which is not
                        // below the length, so the float goes to SURFACING.
                        ascendRow++;
                        if (ascendRow < Mission.ascendTable.Length)
                            SV.PVSetPoint = Mission.ascendTable[ascendRow].PV;
                        else
                            startSurfacing();
                    }
                    break;

                case CPFStates.SURFACING:
                    keepBellowsInsideLimits();
                    pollPHandNO3();
                    // startSurfacing clears surfaceBellowsSet, so the bellows is set first and
                    // only then does the step wait for surface pressure.
                    if (!surfaceBellowsSet)
                        surfaceBellowsSet = setSurfaceBellows();
                    else if (SV.Pressure <= missionConfig.surfacePressure)
                    {
                        SV.CurrentState = CPFStates.AtSurface;
                        // Cleared so that AtSurface runs its tasks exactly once on its first
                        // cycle.
                        surfaceTasksDone = false;
                    }
                    break;

                case CPFStates.AtSurface:
                    // Across cycles: the first AtSurface cycle does the end-of-profile tasks; each
                    // later cycle either ends the mission, keeps reporting in recovery mode
                    // (SurfaceTasks without new files, every cycle), or starts the next descent.
                    if (!surfaceTasksDone)
                    {
                        if (SciLogger.sampleInProgress)
                            SciLogger.endSampleCycle();
                        // Profiles are counted at the surface, so with MaxProfiles 3 the third
                        // surfacing makes ProfileNum 3 and the mission ends on the next cycle.
                        SV.ProfileNum++;
                        sbTemp.Clear();
                        sbTemp.Append("At surface, end of profile ");
                        sbTemp.Append(SV.ProfileNum.ToString());
                        EngrLogger.writeToColumns(sbTemp);
                        SurfaceTasks(true);
                        surfaceTasksDone = true;
                    }
                    else if (SV.ProfileNum >= SV.MaxProfiles || SV.MissionTimedOut)
                    {
                        // The mission is over: in recovery the float keeps reporting from the
                        // surface until $EXIT, otherwise it terminates.
                        if (SV.RecoveryMode)
                            SurfaceTasks(false);
                        else
                        {
                            EngrLogger.writeToColumns("Mission complete, recovery mode off: terminating");
                            SV.CurrentState = CPFStates.TerminatingMission;
                        }
                    }
                    else
                        startDescent();
                    break;
            }
        }

        /// <summary>
        /// The State column follows SV.CurrentState, whoever set it.
        /// </summary>
        private static void showState()
        {
            string state = SV.CurrentState.ToString();
            if (!StateSB.Equals(state))
            {
                // Cleared and refilled in place rather than replaced, because EngrLogger was
                // handed this same builder in init.
                StateSB.Clear();
                StateSB.Append(state);
                EngrLogger.writeToColumns("State: " + state);
            }
        }

        private static void checkMissionTimeout()
        {
            // Before GO there is no MissionStartTime to measure from, and once timed out the check
            // is not repeated.
            if (SV.CurrentState == CPFStates.FirstSurfacing || SV.MissionTimedOut)
                return;
            // With MissionTimeoutTS of 30 days, the first step more than 30 days after GO sets the
            // flag.
            if (DateTime.Now - SV.MissionStartTime > SV.MissionTimeoutTS)
            {
                SV.MissionTimedOut = true;
                EngrLogger.writeToColumns("Mission timed out");
                // SURFACING and AtSurface are already on their way up; AtSurface ends the mission
                // through MissionTimedOut.
                if (SV.CurrentState == CPFStates.Descending || SV.CurrentState == CPFStates.AtPark ||
                    SV.CurrentState == CPFStates.Ascending)
                    startSurfacing();
            }
        }

        private static void startDescent()
        {
            sbTemp.Clear();
            sbTemp.Append("Descending to ");
            sbTemp.Append(Mission.descendTable[0].pressure.ToString());
            sbTemp.Append(" at PV ");
            sbTemp.Append(Mission.descendTable[0].PV.ToString("f3"));
            EngrLogger.writeToColumns(sbTemp);

            SV.CurrentState = CPFStates.Descending;
            showState();
            keepBellowsInsideLimits();
            // The PID is reset before RunPVPID turns it on below, so the first run of the new
            // descent starts from a reset controller.
            buoyancyEngine.resetPVPID();
            // Seeds the pressure filter, so the first velocity is not taken against an empty delay line.
            CTD1.Instance.LPFPressure(SV.Pressure, DateTime.Now.Ticks / 10000000d, true);
            SV.PVSetPoint = Mission.descendTable[0].PV;
            // Set last, after the set point, so the first PID run already uses the descent
            // velocity.
            SV.RunPVPID = true;
        }

        private static void startAscent()
        {
            // Rows deeper than the park pressure are passed over.
            ascendRow = 0;
            // The loop stops at the last row even if that row is deeper, so ascendRow stays a
            // valid index: with park 1000 dbar and rows 1500, 1000, 500, it stops at row 1, since
            // 1000 is not greater than 1000.
            while (ascendRow < Mission.ascendTable.Length - 1 &&
                   Mission.ascendTable[ascendRow].pressure > Mission.descendTable[0].pressure)
                ascendRow++;
            holding = false;

            sbTemp.Clear();
            sbTemp.Append("Ascending from ");
            sbTemp.Append(SV.Pressure.ToString("f2"));
            sbTemp.Append(", ascend table row ");
            sbTemp.Append(ascendRow.ToString());
            EngrLogger.writeToColumns(sbTemp);

            SV.PVSetPoint = Mission.ascendTable[ascendRow].PV;
            SV.RunPVPID = true;
            SV.CurrentState = CPFStates.Ascending;
            showState();
        }

        private static void startSurfacing()
        {
            // Clearing RunPVPID and stopping the motor under pumpLock makes the two one step for
            // any code that takes the same lock.
            lock (buoyancyEngine.pumpLock)
            {
                SV.RunPVPID = false;
                buoyancyEngine.stopMotor();
            }
            surfaceBellowsSet = false;
            SV.CurrentState = CPFStates.SURFACING;
            showState();
        }

        /// <summary>
        /// Moves the bellows down to the surface-operations position; true once it is there and
        /// the valve is closed.
        /// </summary>
        private static bool setSurfaceBellows()
        {
            // Reaching the lower limit also ends the move, so a set position the bellows cannot
            // reach does not keep SURFACING waiting.
            if (SV.BellowsPosition > missionConfig.SOSetBellowsPosition && !SV.BellowsAtLowerLimit)
            {
                // The motor is started only once; later cycles just wait while it runs.
                if (!buoyancyEngine.increasingBuoyancy)
                    buoyancyEngine.increaseBuoyancy(missionConfig.SOSetBellowsJV);
                return false;
            }
            buoyancyEngine.stopMotorAndCloseValve();
            EngrLogger.writeToColumns("Bellows set for surface operations");
            return true;
        }

        /// <summary>
        /// Reads the bellows, flags the limits for BuoyancyEngine and stops a motor that runs into
        /// one.
        /// </summary>
        private static void keepBellowsInsideLimits()
        {
            double position = buoyancyEngine.getBellowsPositionStringPot();
            // Both flags are recomputed from a fresh reading on every call, so they clear again
            // once the bellows moves back inside.
            SV.BellowsAtLowerLimit = position <= missionConfig.bellowsLowerLimit;
            SV.BellowsAtUpperLimit = position >= missionConfig.bellowsUpperLimit;
            // Only motion toward the limit being touched is stopped; a motor moving away from it
            // keeps running.
            if ((SV.BellowsAtLowerLimit && buoyancyEngine.increasingBuoyancy) ||
                (SV.BellowsAtUpperLimit && buoyancyEngine.decreasingBuoyancy))
            {
                EngrLogger.writeToColumns(EngrLogger.ColumnNums.dateTime, DateTime.Now,
                    EngrLogger.ColumnNums.state, SV.CurrentState,
                    EngrLogger.ColumnNums.comment, "Bellows at limit, motor stopped",
                    EngrLogger.ColumnNums.bellowsPosition, position);
                buoyancyEngine.stopMotor();
            }
        }

        private static void startSampleCycle(byte sampleList)
        {
            // An open cycle is closed first, so at most one sample cycle is open at a time.
            if (SciLogger.sampleInProgress)
                SciLogger.endSampleCycle();
            lastSampleTime = DateTime.Now;
            SciLogger.startNewSampleCycle(sampleList);
        }

        /// <summary>
        /// Once the CTD sample of a cycle has been posted, MSC1 takes pH and nitrate with its values.
        /// </summary>
        private static void pollPHandNO3()
        {
            // The flag stays set while the sequence returns 0, so the sequence is called again on
            // the next step until it finishes.
            if (SV.SamplePHandN3 && MSC1.Instance.SequencePHandN3Samples() != 0)
                SV.SamplePHandN3 = false;
        }

        /// <summary>
        /// GPS fix and clock, then (after a profile) the next files, then Iridium: status SBD, operator
        /// commands from shore and the requested engineering file uploads.
        /// </summary>
        public static void SurfaceTasks(bool endOfProfile)
        {
            getGPSFix();
            if (endOfProfile)
            {
                // The name is taken before startNewEngAndSciFiles replaces it, so the just-closed
                // file is the one queued for transfer.
                string closedFile = EngrLogger.fileName.ToString();
                EngrLogger.startNewEngAndSciFiles();
                SciLogger.writeMsgHeader();
                SciLogger.EnqueueFileForXfer(closedFile);
            }
            iridiumTasks();
        }

        private static void getGPSFix()
        {
            GPS1 gps = GPS1.Instance;
            gps.powerUp();
            gps.synchToGPSTime();
            int result;
            // Retries on 0 and -1; a positive result means a fix, and any other negative result
            // falls through to "No GPS fix".
            while ((result = gps.getGPSPosition(gpsMaxTries)) == 0 || result == -1)
                Thread.Sleep(1000);
            if (result > 0)
                SciLogger.updateLatLon(gps.latestPosition);
            else
                EngrLogger.writeToColumns("No GPS fix");
            gps.powerDown();
        }

        private static void iridiumTasks()
        {
            IridiumModem1 modem = IridiumModem1.Instance;
            modem.powerUp();

            // The signal quality is read only after the CSQ command has answered with 1.
            if (waitForModem(NAL_A3LAR.commands.csq) == 1 && NAL_A3LAR.SignalQuality > 0)
            {
                GPS1 gps = GPS1.Instance;
                modem.SBDWTMsg.Clear();
                modem.SBDWTMsg.Append(missionConfig.platformName);
                modem.SBDWTMsg.Append(" profile ");
                modem.SBDWTMsg.Append(SV.ProfileNum.ToString());
                modem.SBDWTMsg.Append(" lat ");
                modem.SBDWTMsg.Append(gps.latestPosition.latSB);
                modem.SBDWTMsg.Append(" lon ");
                modem.SBDWTMsg.Append(gps.latestPosition.lonSB);
                modem.SBDWTMsg.Append(" pressure ");
                modem.SBDWTMsg.Append(SV.Pressure.ToString("f2"));

                // The && chain sends each command only after the one before it answered 1.
                if (waitForModem(NAL_A3LAR.commands.sendSBDWT) == 1 &&
                    waitForModem(NAL_A3LAR.commands.loadSBDWTBuffer) == 1 &&
                    waitForModem(NAL_A3LAR.commands.sbdix) == 1)
                {
                    // An SBDIX MT status of 1 means a mobile-terminated message was received and
                    // waits in the modem.
                    if (modem.sbdixMTStatus == 1)
                    {
                        // The MT text comes back in the SBDRT reply and goes to the console
                        // commands from there.
                        modem.sendSBDRT();
                        // The wait leaves time for the SBDRT reply to be handled before the modem
                        // is powered down below.
                        Thread.Sleep(2000);
                    }
                }
            }
            else
                EngrLogger.writeToColumns("No Iridium signal, SBD skipped");

            if (SV.UploadEngrFile)
            {
                // $UPENGR,n: file n of the GETDIR listing.
                if (!BTConsole.DirectoryValid)
                    EngrLogger.getDirectory();
                int fileNum = BTConsole.uploadEngrFileNum;
                // A number outside the listing gives an empty path, which uploadFile reports as
                // "no such file".
                uploadFile(modem, (fileNum >= 0 && fileNum < EngrLogger.sbFileNames.Length) ? EngrLogger.sbFileNames[fileNum].ToString() : "");
                SV.UploadEngrFile = false;
            }
            if (SV.UploadLastEngrFile)
            {
                // The queued record's bytes are decoded up to their first 0 byte to give the path.
                uploadFile(modem, new string(SafeEncoding.GetChars(SciLogger.DequeueLastFileClosed.byteArray)));
                SV.UploadLastEngrFile = false;
            }

            // Powered down only after both uploads, which use the same modem.
            modem.powerDown();
        }

        /// <summary>
        /// Polls waitForResponse until the reply has come (1) or every retry is spent (-1).
        /// </summary>
        private static int waitForModem(NAL_A3LAR.commands command)
        {
            int result;
            // Both 0 and -2 are waited through; any other result is passed back.
            while ((result = IridiumModem1.Instance.waitForResponse(command)) == 0 || result == -2)
                Thread.Sleep(100);
            return result;
        }

        /// <summary>
        /// Sends one file over a RUDICS call.
        /// </summary>
        private static void uploadFile(IridiumModem1 modem, string path)
        {
            sbTemp.Clear();
            sbTemp.Append("Uploading file: ");
            sbTemp.Append(path);
            EngrLogger.writeToColumns(sbTemp);

            if (!File.Exists(path))
            {
                EngrLogger.writeToColumns("Upload failed: no such file");
                return;
            }
            IridiumPosixSession session = new IridiumPosixSession(modem);
            // Only a 0 result counts as connected.
            if (session.Connect(null) == 0)
            {
                session.SendFile(path);
                session.Disconnect();
                // The modem takes +++ only after a second of silence on the line.
                Thread.Sleep(1500);
                // Escape back to command mode, then hang up the call.
                waitForModem(NAL_A3LAR.commands.escapeSeq);
                waitForModem(NAL_A3LAR.commands.ath0);
            }
            else
                EngrLogger.writeToColumns("Upload failed: no connection");
        }

        /// <summary>
        /// TerminatingMission: PID off, motor stopped, valve closed, files closed.
        /// </summary>
        private static void terminate()
        {
            showState();
            // The PID is switched off before the motor stops, and the CTD timer stops too, so no
            // pressure arrives to restart it.
            SV.RunPVPID = false;
            CTD1.Instance.stopTimer();
            buoyancyEngine.stopMotorAndCloseValve();
            if (SciLogger.sampleInProgress)
                SciLogger.endSampleCycle();
            EngrLogger.writeToColumns("Mission terminated, closing files");
            SciLogger.closeMsgFile();
            SciLogger.closeLogFile();
            // EngrLogger closes last, so the termination lines above are in its file.
            EngrLogger.closeFile();
        }
    }
}
