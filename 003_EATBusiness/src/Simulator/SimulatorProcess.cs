/*
 * Base for browser automation steps that are chained into a pipeline sharing one web driver. Run
 * calls Before, Execute and After in that order, stops at the first false, and on success hands
 * control to the next linked step, so a chain returns true only if every step does. Next links a
 * step and passes this step's driver to it, so the driver must be set on the first step before
 * linking. The polling helpers retry element lookups every 100 ms until a timeout, taken from the
 * Timeout.FindElement property when present and otherwise from the 40 second default.
 */
using EAT.Commons.Entities;
using EAT.Commons.Utilities;
using log4net;
using OpenQA.Selenium;
using OpenQA.Selenium.PhantomJS;
using System;
using System.Linq;
using System.Web;
using Microsoft.SharePoint.Client.UserProfiles;
using System.Security;
using Microsoft.SharePoint.Client;
using System.Threading;
using EAT.Commons.Constants;
using EAT.Business.Simulator;
using OpenQA.Selenium.Internal;

namespace EAT.Business.Simulator
{
    public abstract class SimulatorProcess
    {
        /// <summary>
        /// Fallback wait of 40 seconds for element polling, used when Timeout.FindElement is not
        /// configured.
        /// </summary>
        protected readonly long TIMEOUT_FIND_ELEMENT = 40 * 1000; // mil second
        protected readonly long TIMEOUT_LOGIN = 120 * 1000; // mil second

        protected static readonly ILog Logger = LogManager.GetLogger(typeof(SimulatorProcess));
        /// <summary>
        /// Shared by every step in a chain; Next copies it forward at link time.
        /// </summary>
        public IWebDriver WebDriver;
        public SimulatorProcess NextProcess;

        public abstract Boolean Execute();

        public virtual Boolean Before()
        {
            return true;
        }

        public virtual Boolean After()
        {
            return true;
        }

        /// <summary>
        /// Recursion through NextProcess means a chain of n steps nests n Run calls; a false from
        /// any Before, Execute or After ends the whole chain with false and later steps never run.
        /// </summary>
        public Boolean Run()
        {
            if (Before())
            {
                if(Execute())
                {
                    if(After())
                    {
                        if (NextProcess != null)
                        {
                            return NextProcess.Run();
                        }

                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the step passed in, so a.Next(b).Next(c) links a to b to c and both get a's
        /// driver. The driver is copied when linking, so assigning a.WebDriver later does not reach
        /// steps already linked.
        /// </summary>
        public SimulatorProcess Next(SimulatorProcess next)
        {
            next.WebDriver = this.WebDriver;
            NextProcess = next;
            return NextProcess;
        }

        /// <summary>
        /// Counts the element as found only if at least one match is displayed; matches that exist
        /// but are hidden keep the loop going. Lookup exceptions are logged and treated as not
        /// found, so a page still loading is retried until the timeout.
        /// </summary>
        protected Boolean PollForElementState(By finder, long timeOut)
        {
            Logger.InfoFormat("Begin to Poll for elementState find finder {0}", finder);
            DateTime timeStart = DateTime.Now;
            Boolean find = false;

            while (((DateTime.Now - timeStart).TotalMilliseconds < timeOut)
                && !find)
            {
                try
                {
                    find = WebDriver.FindElements(finder).Any(p => p.Displayed);
                }
                catch(Exception ex)
                {
                    Logger.ErrorFormat(EATConstants.LogContentTemplate, finder, "PollForElementState", ex);
                }

                if (!find)
                {
                    // Short pause between attempts so the loop does not hammer the driver.
                    Thread.Sleep(100);
                }
            }

            Logger.Info("PollForElementState completed.");
            return find;
        }

        /// <summary>
        /// Uses Timeout.FindElement from the properties when it yields a value, otherwise
        /// TIMEOUT_FIND_ELEMENT.
        /// </summary>
        protected Boolean PollForElementState(By finder)
        {
            return this.PollForElementState(
                finder, 
                PropertiesUtil.GetInstance().GetLong("Timeout.FindElement") ?? TIMEOUT_FIND_ELEMENT);
        }

        /// <summary>
        /// Succeeds once the element is displayed and its class attribute does not contain
        /// classNameNotWanted. Each pass gives the inner poll only what is left of the budget: with
        /// 40000 ms total and 15000 ms spent it waits at most 25000 ms, so the overall wait stays
        /// near timeOut.
        /// </summary>
        protected Boolean PollForElementClass(By finder, String classNameNotWanted, long timeOut)
        {
            Logger.InfoFormat("Begin to Poll for element class by finder {0} to check the class name: {1}", finder, classNameNotWanted);

            DateTime timeStart = DateTime.Now;
            Boolean find = false;
            string elementClass;

            while (((DateTime.Now - timeStart).TotalMilliseconds < timeOut)
                && !find)
            {
                if (this.PollForElementState(finder, timeOut - (long)(DateTime.Now - timeStart).TotalMilliseconds))
                {
                    elementClass = this.WebDriver.FindElement(finder).GetAttribute("class");

                    Logger.InfoFormat("The element class is {0}, but {1} is not wanted.", elementClass, classNameNotWanted);
                    // Contains is a plain substring test, so an unwanted name appearing inside a
                    // longer class name also counts as present.
                    if (!elementClass.Contains(classNameNotWanted))
                    {
                        find = true;
                    }
                }

                if (!find)
                {
                    Thread.Sleep(100);
                }
            }

            Logger.Info("PollForElementClass completed.");
            return find;
        }

        protected Boolean PollForElementClass(By finder, String classNameNotWanted)
        {
            return this.PollForElementClass(
                finder, classNameNotWanted,
                PropertiesUtil.GetInstance().GetLong("Timeout.FindElement") ?? TIMEOUT_FIND_ELEMENT);
        }
    }
}
