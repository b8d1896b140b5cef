/*
 * Builds a LairDevice for the connected hardware by reading the product ID and choosing a builder,
 * with LTQ and IMM sharing one. Each builder constructs the device first, which reads the firmware
 * version and codec, and then creates features. IRFeature reads IR slots and flash partitions in
 * its constructor, so building a device performs device traffic and can throw. Every builder
 * except the LFR one returns a featureless device when the firmware version reads as 0.0.
 */
using System;

using LAIR.Core.Services;

namespace LAIR.Core.Device;

public class LairFactory
{
    public static LairDevice CreateDevice(ICommunicationService service)
    {
        // The device info is read here separately from LairDevice's own read, only to pick the
        // builder.
        var device = service.GetCurrentDeviceInfo() ?? throw new Exception("USB device is null!");
        var type = (LairDeviceType)device.PID;

        switch (type)
        {
            case LairDeviceType.LFR:
                return GetNewLFR412(service);
            case LairDeviceType.LTQ:
                return GetNewLoudpedal(service);
            case LairDeviceType.IMM:
                return GetNewLoudpedal(service);
            case LairDeviceType.DBEAST:
                return GetNewDbeast(service);
            case LairDeviceType.DBEASTPRE:
                return GetNewDbeastPre(service);
            case LairDeviceType.SUPERGRACE:
                return GetNewSupergrace(service);
            case LairDeviceType.AOR:
                return GetNewAOR(service);
            case LairDeviceType.IRF:
                return GetNewIRF(service);
            case LairDeviceType.TEST:
                return GetNewTestDevice(service);
            default:
                // Product IDs outside the listed types, including UNKNOWN and ALL, throw rather
                // than returning a bare device.
                throw new Exception("Unknown LAIR device connected!");
        }
    }

    public static LairDevice GetNewLFR412(ICommunicationService service)
    {
        var device = new LairDevice(service);
        // LFR gets four IR slots and four EQ positions with Common.EQ_MAXBANDS bands, and has no
        // firmware-version guard.
        var irFeature = new IRFeature(service, 4);
        var eqFeature = new EQFeature(service, Common.EQ_MAXBANDS, 4);

        device.AddFeature(irFeature);
        device.AddFeature(eqFeature);

        return device;
    }

    public static LairDevice GetNewLoudpedal(ICommunicationService service)
    {
        var device = new LairDevice(service);

        // Version 0.0 comes from a firmware read of 0 or -1; such a device is returned with no
        // features, so every HasFeature check is false.
        if (device.GetVersion() == new Version()) return device;

        var irFeature = new IRFeature(service, 2);
        var eqFeature = new EQFeature(service, Common.EQ_MAXBANDS, 2);
        // Boost independence is added only for Loudpedal, Supergrace and AOR devices.
        var boostFeature = new BoostIndependenceFeature(service);

        device.AddFeature(irFeature);
        device.AddFeature(eqFeature);
        device.AddFeature(boostFeature);

        return device;
    }

    public static LairDevice GetNewDbeast(ICommunicationService service)
    {
        var device = new LairDevice(service);

        if (device.GetVersion() == new Version()) return device;

        var irFeature = new IRFeature(service, 2);
        var eqFeature = new EQFeature(service, Common.EQ_MAXBANDS, 2);

        device.AddFeature(irFeature);
        device.AddFeature(eqFeature);

        return device;
    }

    public static LairDevice GetNewDbeastPre(ICommunicationService service)
    {
        var device = new LairDevice(service);

        if (device.GetVersion() == new Version()) return device;

        var irFeature = new IRFeature(service, 2);
        var eqFeature = new EQFeature(service, Common.EQ_MAXBANDS, 2);
        // Only the DBEASTPRE builder adds PostEQFeature.
        var postFeature = new PostEQFeature(service);

        device.AddFeature(irFeature);
        device.AddFeature(eqFeature);
        device.AddFeature(postFeature);

        return device;
    }

    public static LairDevice GetNewSupergrace(ICommunicationService service)
    {
        var device = new LairDevice(service);

        if (device.GetVersion() == new Version()) return device;

        var irFeature = new IRFeature(service, 2);
        // Six EQ bands here, as for AOR and the test device, instead of Common.EQ_MAXBANDS.
        var eqFeature = new EQFeature(service, 6, 2);
        var boostFeature = new BoostIndependenceFeature(service);

        device.AddFeature(irFeature);
        device.AddFeature(eqFeature);
        device.AddFeature(boostFeature);

        return device;
    }

    public static LairDevice GetNewAOR(ICommunicationService service)
    {
        var device = new LairDevice(service);

        if (device.GetVersion() == new Version()) return device;

        var irFeature = new IRFeature(service, 2);
        var eqFeature = new EQFeature(service, 6, 2);
        var boostFeature = new BoostIndependenceFeature(service);

        device.AddFeature(irFeature);
        device.AddFeature(eqFeature);
        device.AddFeature(boostFeature);

        return device;
    }

    public static LairDevice GetNewTestDevice(ICommunicationService service)
    {
        var device = new LairDevice(service);

        if (device.GetVersion() == new Version()) return device;

        var irFeature = new IRFeature(service, 2);
        var eqFeature = new EQFeature(service, 6, 2);

        device.AddFeature(irFeature);
        device.AddFeature(eqFeature);

        return device;
    }

    public static LairDevice GetNewIRF(ICommunicationService service)
    {
        var device = new LairDevice(service);

        if (device.GetVersion() == new Version()) return device;

        var irFeature = new IRFeature(service, 2);
        var eqFeature = new EQFeature(service, Common.EQ_MAXBANDS, 2);
        var irfFeature = new IronHeartFoundryFeature(service);
        // The type is read before the feature is registered, so GetIrfType returns it right away;
        // a failed read leaves UNKNOWN.
        irfFeature.GetIronHeartType();

        device.AddFeature(irFeature);
        device.AddFeature(eqFeature);
        device.AddFeature(irfFeature);

        return device;
    }
}
