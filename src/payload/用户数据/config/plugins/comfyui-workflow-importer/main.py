# ComfyUI 工作流导入器占位
