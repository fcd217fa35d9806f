/*
 * Picks one of two sensor drivers by GP.FinderType (0 selects FinderHLC2, 1 selects FinderLKIF2)
 * and forwards open, close and reading calls to it. Reading methods call Open first, so the sensor
 * is opened on first use. Any other FinderType leaves IsOpen false and produces NaN or null
 * readings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CyretixLib;

namespace NORNERIO.Hardware
{
    //Recipe Param====================================
    //波长共聚焦传感器
    //XML file: Industry.ICW/TalvoVia.config
    //IO Define:
    //================================================
    public class Finder
    {
         //单例模式
        public static Finder Instance
        {
            get
            {
                if (mInstance == null)
                    mInstance = new Finder();
                return mInstance;
            }
        }
        private static Finder mInstance = null;
        //对象成员区
        private bool IsOpen = false;
        //构造与析构
        private Finder()
        {
        }
        ~Finder()
        {
        }

        public bool Open()
        {
            // IsOpen short-circuits repeat calls, so the reading methods can call Open every time
            // at little cost.
            if (IsOpen) return true;
            if (GP.FinderType == 0)
            {
                IsOpen = FinderHLC2.Instance.Open();
            }
            else if (GP.FinderType == 1)
            {
                IsOpen = FinderLKIF2.Instance.Open();
            }
            // Pauses 100 ms after each open attempt, whether it succeeded or not.
            Thread.Sleep(100);
            return IsOpen;
        }

        public void Close()
        {
            if (!IsOpen) return;
            if (GP.FinderType == 0)
            {
                FinderHLC2.Instance.Close();
            }
            else if (GP.FinderType == 1)
            {
                FinderLKIF2.Instance.Close();
            }
            IsOpen = false;
        }

        public List<double> ReadBuffer()
        {
            Open();
            BufferResult result = new BufferResult();
            // Buffered reads exist only for type 0; type 1 and any other type return null.
            if (GP.FinderType == 0)
            {
                result = FinderHLC2.Instance.ReadBuffer();
                if (result != null) return result.lsData;
                else return null;
            }
            else
            {
                return null;
            }
        }
        public double ReadValue()
        {
            Open();
            // Stays NaN when FinderType matches neither driver.
            double result = Double.NaN;
            if (GP.FinderType == 0)
            {
                result = FinderHLC2.Instance.ReadValue();
            }
            else if (GP.FinderType == 1)
            {
                result = FinderLKIF2.Instance.ReadValue();
            }
            return result;
        }

        public double ReadValueMedian(int iSampleNum = 10, int iDelayTime = 1)
        {
            List<double> lstresult = new List<double>();
            for (int i = 0; i < iSampleNum; i++)
            {
                double dValue = Finder.Instance.ReadValue();
                // NaN samples are skipped without the delay and are not stored, so fewer than
                // iSampleNum values may be used.
                if (Double.IsNaN(dValue))
                {
                    continue;
                }
                lstresult.Add(dValue);
                Thread.Sleep(iDelayTime);
            }
            if (lstresult.Count <= 0)
                return double.NaN;
            lstresult.Sort();
            // For an even count this takes the upper of the two middle values: sorted {1,2,3,4}
            // gives index 2, which is 3.
            return lstresult[lstresult.Count / 2];
        }
    }
}
