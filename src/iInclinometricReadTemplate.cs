/*
 * The contract between a reading page and its template view. The page pushes site, tube, run, the
 * readings, checksums and stability of channels A and B, temperature, depth, units and battery
 * through write-only properties. DepthView is the only readable member; SetDeepthMeter configures
 * the depth meter, with the run steps optional, and DecimalChanged lets the view notify its
 * listeners.
 */
using System;
using System.Collections.Generic;

namespace Brain
{
    /// <summary>
    /// Template della pagina di lettura inclinometrica.
    /// </summary>
    public interface iInclinometricReadTemplate
    {
        bool HideChecksum { set; }
        bool Mono { set; }
        string Site { set; }
        string Tube { set; }
        InclinometricTest.RUN Run { set; }
        string ReferenceA { set; }
        string ChecksumA { set; }
        bool StabilityA { set; }
        string ReadA { set; }
        string ReferenceB { set; }
        string ChecksumB { set; }
        bool StabilityB { set; }
        string ReadB { set; }
        string Temperature { set; }
        string Depth { set; }
        string UnitA { set; }
        string UnitB { set; }
        string UnitT { set; }
        string UnitD { set; }
        DepthMeter DepthView { get; set; }
        void SetDeepthMeter(UInt16 dvRun, double dvDepth, List<DepthMeter.RUN_STEP> dvRunsStep = null);
        event EventHandler DecimalChanged;
        byte Battery { set; }
    }
}
