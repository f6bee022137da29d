/*
 * Holds one product's settings and derives its install locations from them: the folder under the
 * 64-bit Program Files, the main exe path, the relative Uninstall registry key, the common desktop
 * and Start Menu shortcut paths, and a per-product temp folder. 安装环境 bundles the settings, source
 * strings and an optional progress callback, and is passed to the hook delegates. 安装结果 collects
 * success and busy flags, an error text, check items and a path.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Data.Sqlite;

namespace 共用安装
{
	sealed class 保留目录
	{
		internal string 逻辑名 = "";
		internal string 路径 = "";
	}

	sealed class 产品安装配置
	{
		internal string 产品标识 = "";
		internal string 产品目录 = "";          // 安装根下的子目录名
		internal string 显示名称 = "";          // 快捷方式名
		internal string 发布者 = "";
		internal string 主程序名 = "";          // 根目录里的 exe 名
		internal string 品牌字 = "";
		internal string 英文标识 = "";
		/// <summary>
		/// The arrays start empty rather than null, so they can be looped over without null checks.
		/// </summary>
		internal string[] 附带目录 = new string[0];
		internal string[] 产品注册表 = new string[0];
		internal string[] 服务 = new string[0];
		internal string[] 计划任务 = new string[0];
		internal string[] 防火墙规则 = new string[0];
		internal string[] 凭据关键字 = new string[0];
		internal string[] 应用数据 = new string[0];
		internal 保留目录[] 保留数据 = new 保留目录[0];
		internal string[] 直通参数 = new string[0];
		/// <summary>
		/// These hooks take the 安装环境 and start out null.
		/// </summary>
		internal Action<安装环境> 安装前, 安装后, 卸载前;

		internal string 安装根
		{
			get
			{
				// ProgramW6432 comes first so a 32-bit process still gets the 64-bit Program Files
				// folder rather than the x86 one.
				string 目录 = Environment.GetEnvironmentVariable("ProgramW6432");
				if (string.IsNullOrEmpty(目录))
				{
					目录 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
				}
				if (string.IsNullOrEmpty(目录))
				{
					目录 = @"C:\Program Files";
				}
				// For example, with 产品目录 "Foo" and no overrides, this gives C:\Program Files\Foo.
				return Path.Combine(目录, 产品目录);
			}
		}

		internal string 安装程序
		{
			get { return Path.Combine(安装根, 主程序名); }
		}

		internal string 卸载键路径
		{
			// The key path is relative and names no hive.
			get { return @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + 产品标识; }
		}

		internal string 桌面快捷方式
		{
			get
			{
				var 目录 = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
				if (string.IsNullOrEmpty(目录))
				{
					// Falls back to the current user's Desktop folder if the all-users desktop
					// path comes back empty.
					目录 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Desktop");
				}
				return Path.Combine(目录, 显示名称 + ".lnk");
			}
		}

		internal string 开始菜单快捷方式
		{
			get
			{
				var 目录 = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu);
				if (string.IsNullOrEmpty(目录))
				{
					目录 = @"C:\ProgramData\Microsoft\Windows\Start Menu";
				}
				return Path.Combine(目录, "Programs", 显示名称 + ".lnk");
			}
		}

		internal string 临时目录
		{
			get { return Path.Combine(Path.GetTempPath(), "安装核心-" + 产品标识); }
		}
	}

	sealed class 安装环境
	{
		internal 产品安装配置 配置;
		internal string 源程序;
		internal string 源目录;
		internal Action<string, int> 报告;

		/// <summary>
		/// Reporting is optional: with no 报告 set, the text and progress are dropped.
		/// </summary>
		internal void 状态(string 文本, int 进度)
		{
			if (报告 != null)
			{
				报告(文本, 进度);
			}
		}
	}

	sealed class 检查项
	{
		internal string 名称 = "";
		internal string 状态 = "";
		internal string 说明 = "";
	}

	sealed class 安装结果
	{
		internal bool 成功;
		internal bool 忙;
		internal string 错误 = "";
		internal List<检查项> 检查 = new List<检查项>();
		internal string 回执路径 = "";
	}
}
